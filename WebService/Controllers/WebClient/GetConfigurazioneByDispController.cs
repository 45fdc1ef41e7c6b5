/*
 * Returns the configuration of one device, identified by matricola_dispositivo, through a POST
 * endpoint. It opens no database connection itself: it hands the lookup to
 * UtilsConfigurations.GetConfigurazioneByDispositivo and checks only whether the result is null. A
 * missing device id gives 406, a null result or an exception gives 500, and each of these returns
 * null instead of a response object.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Utilities;

using WebService.Models.WebClient.GetConfigurazioneByDisp;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// The absolute method template overrides this prefix, so the endpoint is
    /// /api/web/GetConfigurazioneByDisp.
    /// </summary>
    [Route("/api/web/")]
    public class GetConfigurazioneByDispController : Controller
    {
        // Logger
        private static NLogLogger _logger = new NLogLogger("WebGetConfigurazioneByDispControllerLogger");

        // Costruttore
        public GetConfigurazioneByDispController()
        {
            String newLogString = "GetConfigurazioneByDispController";
            try
            {
                _logger.Trace(newLogString + " > Costruttore");
            }
            catch (Exception exc)
            {
                _logger.Error(newLogString + " > ECCEZIONE: " + exc);
            }
        }

        // POST
        [HttpPost("/api/web/[controller]")]
        public GetConfigurazioneByDispResp PostGetConfigurazioneByDisp([FromBody]GetConfigurazioneByDispReq jsonReq)
        {
            GetConfigurazioneByDispResp jsonResp = new GetConfigurazioneByDispResp();

            String newLogString = "";
            try
            {
                // Log
                newLogString = String.Format(" > Ricevuta richiesta da IP {0}",
                    this.HttpContext.Features?.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetConfigurazioneByDisp) + newLogString);

                // Both the body and the device id are required, and the request is rejected before
                // the lookup runs.
                if (jsonReq == null || jsonReq.matricola_dispositivo == null)
                {
                    newLogString = String.Format(" > Errore in JSON ricevuto: {0}",
                        Utils.ObjectToJsonString(typeof(GetConfigurazioneByDispReq), jsonReq));
                    _logger.Error(nameof(PostGetConfigurazioneByDisp) + newLogString);
                    this.HttpContext.Response.StatusCode = 406; // Not Acceptable
                    jsonResp = null;
                }
                else
                {
                    // Log
                    newLogString = String.Format(" > JSON GetConfigurazioneByDisp ricevuto: {0}",
                        Utils.ObjectToJsonString(typeof(GetConfigurazioneByDispReq), jsonReq));
                    _logger.Info(nameof(PostGetConfigurazioneByDisp) + newLogString);

                    // Recupera la configurazione di un dispositivo
                    jsonResp.configurazione = UtilsConfigurations.GetConfigurazioneByDispositivo(jsonReq.matricola_dispositivo);
                    // Null is the only failure signal checked here, so a device with no
                    // configuration and a failed lookup both end as 500. Exceptions from the
                    // helper reach the catch below and also give 500.
                    if (jsonResp.configurazione != null)
                    {
                        // Log
                        newLogString = String.Format(" > JSON GetConfigurazioneByDisp risposta: {0}",
                        Utils.ObjectToJsonString(typeof(GetConfigurazioneByDispResp), jsonResp));
                        // On every success the whole response, including the configuration, is
                        // serialized at Info level, so log entries grow with the size of the
                        // configuration.
                        _logger.Info(nameof(PostGetConfigurazioneByDisp) + newLogString);
                    }
                    else
                    {
                        // Errore
                        _logger.Error(nameof(PostGetConfigurazioneByDisp) + " > OPERAZIONE FALLITA");
                        this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                        jsonResp = null;
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(nameof(PostGetConfigurazioneByDisp) + " > ECCEZIONE: " + exc);
                this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                jsonResp = null;
            }

            // No finally block is needed because this method holds no connection of its own.
            return jsonResp;
        }
    }
}
