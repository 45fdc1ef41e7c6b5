/*
 * Serves a POST endpoint that, given a device serial and a slave id, returns the slaves compatible
 * with them as computed by UtilsConfigurations.GetSlavesCompatibili. The controller only validates
 * and logs the JSON body and maps outcomes to status codes. It returns 406 when the body or serial
 * is missing, and 500 when the helper returns null or anything throws, each time with a null body.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using FenriRio.Core.Logging;
using WebService.Models.WebClient.GetSlavesCompatibili;
using WebService.Utilities;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetSlavesCompatibiliController : Controller
    {
        // ADD LOGGER
        private static NLogLogger _logger = new NLogLogger("WebGetSlavesCompatibiliControllerLogger");

        public GetSlavesCompatibiliController()
        {
            var EVENTO = "GetSlavesCompatibiliController";
            try
            {
                _logger.Trace($"{EVENTO}" + $" > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error($"{EVENTO}" + $" > ECCEZIONE: " + ex);
            }
        }
        /// <summary>
        /// Absolute template: the action answers POST /api/web/GetSlavesCompatibili, and the
        /// class-level route has no effect on it.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public GetSlavesCompatibiliResp PostGetSlavesCompatibili([FromBody]GetSlavesCompatibiliReq jsonReq)
        {
            GetSlavesCompatibiliResp response = null;
            string msg = "";

            try
            {
                msg = string.Format(" > Ricevuta richiesta da IP {0}", this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug($"PostGetSlavesCompatibili{msg}");

                // slave_id is not checked here and is forwarded as received.
                if (jsonReq == null || jsonReq.matricola_dispositivo == null)
                {
                    msg = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(GetSlavesCompatibiliReq), jsonReq)}";
                    _logger.Error($"PostGetSlavesCompatibili{msg}");
                    this.HttpContext.Response.StatusCode = 406;
                    response = null;
                    return response;
                }

                
                msg = $" > JSON GetSlavesCompatibili ricevuto: {Utils.ObjectToJsonString(typeof(GetSlavesCompatibiliReq), jsonReq)}";
                _logger.Info($"PostGetSlavesCompatibili{msg}");
                // All lookup work happens in the helper, and a null return is the only failure it
                // checks for.
                response = UtilsConfigurations.GetSlavesCompatibili(jsonReq.matricola_dispositivo, jsonReq.slave_id);
                if (response != null)
                {
                    msg = $" > JSON GetSlavesCompatibili risposta: {Utils.ObjectToJsonString(typeof(GetSlavesCompatibiliResp), response)}";
                    _logger.Info($"PostGetSlavesCompatibili{msg}");
                    return response;
                }
                else
                {
                    _logger.Error("PostGetSlavesCompatibili > OPERAZIONE FALLITA");
                    this.HttpContext.Response.StatusCode = 500;
                    response = null;
                    return response;
                }
            }
            catch (Exception e)
            {
                // Also catches exceptions raised while serializing the request or response for the
                // log, turning them into status 500 with a null body.
                _logger.Error("PostGetSlavesCompatibili > ECCEZIONE: " + e);
                this.HttpContext.Response.StatusCode = 500;
                response = null;
                return response;

            }
        }
    }
}
