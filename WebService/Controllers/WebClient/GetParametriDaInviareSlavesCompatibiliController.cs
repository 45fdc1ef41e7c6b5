/*
 * Serves a POST endpoint that, given a device serial and a slave id, returns the parameters to
 * send to compatible slaves. The action validates and logs the JSON body, then hands the lookup to
 * UtilsConfigurations.GetParametriDaInviareSlavesCompatibili; it opens no database connection
 * itself. A missing body or serial gives 406, while a null result from the helper or any exception
 * gives 500, and each of these returns a null body.
 */
using Microsoft.AspNetCore.Mvc;
using WebService.Utilities;
using System;
using FenriRio.Core.Logging;
using WebService.Models.WebClient.GetParametriDaInviareSlavesCompatibili;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetParametriDaInviareSlavesCompatibiliController : Controller
    {
        // ADD LOGGER
        private static NLogLogger _logger = new NLogLogger("WebGetParametriDaInviareSlavesCompatibiliControllerLogger");

        public GetParametriDaInviareSlavesCompatibiliController()
        {
            var EVENTO = "GetParametriDaInviareSlavesCompatibiliController";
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
        /// Absolute template: the action answers POST
        /// /api/web/GetParametriDaInviareSlavesCompatibili and ignores the class-level route.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public GetParametriDaInviareSlavesCompatibiliResp PostGetParametriDaInviareSlavesCompatibili([FromBody]GetParametriDaInviareSlavesCompatibiliReq jsonReq)
        {
            GetParametriDaInviareSlavesCompatibiliResp response = null;
            string msg = "";

            try
            {
                msg = string.Format(" > Ricevuta richiesta da IP {0}", this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug($"PostGetParametriDaInviareSlavesCompatibili{msg}");

                // Only the body and matricola_dispositivo are required. slave_id is passed on
                // unchecked, so the helper receives it exactly as sent.
                if (jsonReq == null || jsonReq.matricola_dispositivo == null)
                {
                    msg = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(GetParametriDaInviareSlavesCompatibiliReq), jsonReq)}";
                    _logger.Error($"PostGetParametriDaInviareSlavesCompatibili{msg}");
                    this.HttpContext.Response.StatusCode = 406;
                    response = null;
                    return response;
                }

                
                msg = $" > JSON GetParametriDaInviareSlavesCompatibili ricevuto: {Utils.ObjectToJsonString(typeof(GetParametriDaInviareSlavesCompatibiliReq), jsonReq)}";
                _logger.Info($"PostGetParametriDaInviareSlavesCompatibili{msg}");
                // A null return from the helper is the only failure signal checked. Any non-null
                // response is logged in full as JSON and returned as it is.
                response = UtilsConfigurations.GetParametriDaInviareSlavesCompatibili(jsonReq.matricola_dispositivo, jsonReq.slave_id);
                if (response != null)
                {
                    msg = $" > JSON GetParametriDaInviareSlavesCompatibili risposta: {Utils.ObjectToJsonString(typeof(GetParametriDaInviareSlavesCompatibiliResp), response)}";
                    _logger.Info($"PostGetParametriDaInviareSlavesCompatibili{msg}");
                    return response;
                }
                else
                {
                    _logger.Error("PostGetParametriDaInviareSlavesCompatibili > OPERAZIONE FALLITA");
                    this.HttpContext.Response.StatusCode = 500;
                    response = null;
                    return response;
                }
            }
            catch (Exception e)
            {
                // Any exception, including one raised while serializing the request or response
                // for the log, becomes status 500 with a null body.
                _logger.Error("PostGetParametriDaInviareSlavesCompatibili > ECCEZIONE: " + e);
                this.HttpContext.Response.StatusCode = 500;
                response = null;
                return response;

            }
        }
    }
}
