/*
 * Handles a POST that asks whether a configuration can be applied to a given device. It passes the
 * request's configuration and device code to
 * UtilsConfigurations.CheckCompatibilitaConfigurazioneDispositivo and returns that helper's
 * response object as JSON. This controller does no database work; it only validates input, logs,
 * and maps outcomes to status codes: 406 when the body or the device code is missing, and 500 when
 * the check returns null or throws. In every failure case the returned body is null, so callers
 * must check the status code before reading the response.
 */
using System;
using Microsoft.AspNetCore.Mvc;

using WebService.Models;
using WebService.DbManagement;
using WebService.Utilities;
using WebService.Models.WebClient.CheckCompatibilitaConfigurazione;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Controller per la funzionalità CheckCompatibilitaConfigurazioneDisp.
    /// </summary>
    [Route("/api/web/")]
    public class CheckCompatibilitaConfigurazioneDispController : Controller
    {
        private static NLogLogger _logger = new NLogLogger("WebCheckCompatibilitaConfigurazioneDispControllerLogger");

        /// <summary>
        /// Costruttore.
        /// </summary>
        public CheckCompatibilitaConfigurazioneDispController()
        {
            // Logging
            string strMsg = "CheckCompatibilitaConfigurazioneDispController";

            // Only logs construction; a logging exception is caught so creating the controller
            // does not fail.
            try
            {
                _logger.Trace(strMsg + " > Costruttore");
            }
            catch(Exception ex) 
            {
                _logger.Error(strMsg + " > ECCEZIONE: " + ex);
            }           
        }

        /// <summary>
        /// Controllo della fattibilità di una configurazione su un dispositivo.
        /// </summary>
        /// <param name="jsonReq">Oggetto JSON in input.</param>
        /// <returns>Oggetto JSON di risposta.</returns>
        [HttpPost("/api/web/[controller]")]
        public CheckCompatibilitaConfigurazioneDispResp PostCheckCompatibilitaConfigurazioneDisp([FromBody]CheckCompatibilitaConfigurazioneDispReq jsonReq)
        {
            // Output
            CheckCompatibilitaConfigurazioneDispResp jsonResp = new CheckCompatibilitaConfigurazioneDispResp();
            string strOut = "";

            try
            {
                // Logging su IP
                strOut = String.Format(" > Ricevuta richiesta da IP {0}",
                                       this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                // RemoteIpAddress is read through a null-conditional, and String.Format prints
                // null as an empty string, so a missing connection feature logs an empty address
                // instead of throwing.
                _logger.Debug("PostCheckCompatibilitaConfigurazioneDisp" + strOut);

                // Controllo parametri in input
                if (jsonReq == null || jsonReq.matricola_dispositivo == null)
                {
                    // Errore lettura parametri di input
                    strOut = String.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(CheckCompatibilitaConfigurazioneDispReq), jsonReq));
                    // Only the body and matricola_dispositivo are checked; configurazione is not
                    // examined here and goes to the helper as received.
                    _logger.Error("PostCheckCompatibilitaConfigurazioneDisp" + strOut);

                    // Preparo JSON di risposta
                    base.HttpContext.Response.StatusCode = 406;
                    // Replaces the preallocated response so the client gets a null body alongside
                    // 406.
                    jsonResp = null;
                }
                else
                {
                    // Lettura OK
                    strOut = String.Format(" > JSON CheckCompatibilitaConfigurazioneDisp ricevuto: {0}", Utils.ObjectToJsonString(typeof(CheckCompatibilitaConfigurazioneDispReq), jsonReq));
                    _logger.Info("PostCheckCompatibilitaConfigurazioneDisp" + strOut);

                    // Controllo la fattibilità della configurazione sul pannello
                    jsonResp = UtilsConfigurations.CheckCompatibilitaConfigurazioneDispositivo(jsonReq.configurazione, jsonReq.matricola_dispositivo);
                    // The helper signals failure to this controller only by returning null; a
                    // non-null response is passed back as is, whatever it says about
                    // compatibility.
                    if (jsonResp != null)
                    {
                        strOut = String.Format(" > JSON CheckCompatibilitaConfigurazioneDisp risposta: {0}", Utils.ObjectToJsonString(typeof(CheckCompatibilitaConfigurazioneDispResp), jsonResp));
                        _logger.Info("PostCheckCompatibilitaConfigurazioneDisp" + strOut);
                    }
                    else
                    {
                        _logger.Error("PostCheckCompatibilitaConfigurazioneDisp > OPERAZIONE FALLITA");

                        // A failed check is reported as 500, not as a negative answer, so the
                        // client cannot mistake it for an incompatible configuration.
                        base.HttpContext.Response.StatusCode = 500;
                        jsonResp = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("PostCheckCompatibilitaConfigurazioneDisp > ECCEZIONE: " + ex);
                // Eccezione
                base.HttpContext.Response.StatusCode = 500;
                jsonResp = null;
            }

            // This is the single exit: jsonResp is either the helper's result, or null with a 406
            // or 500 status already set.
            return jsonResp;
        }

    }

}
