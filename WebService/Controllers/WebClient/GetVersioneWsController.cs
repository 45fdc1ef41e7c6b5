/*
 * Reports the version of the running web service assembly in answer to POST
 * /api/web/GetVersioneWs. No body is read and no database is used: the version is read from the
 * assembly that contains this controller, logged, and returned as versione_ws. Any exception sets
 * 500 and returns null.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using WebService.Models.WebClient;
using WebService.Models.WebClient.GetVersioneWs;
using FenriRio.Core.Logging;
using WebService.Utilities;
using Microsoft.AspNetCore.Http.Features;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using System.Reflection;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetVersioneWsController : Controller
    {
        #region Variabili di classe
        /// <summary>
        /// Static, so one logger serves every request handled by this controller.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetVersioneWsControllerLogger");
        #endregion Variabili di classe

        #region Proprietà di classe
        #endregion Proprietà di classe

        /// <summary>
        /// Questo e' il costruttore di default 
        /// </summary>
        public GetVersioneWsController()
        {
            string debugName = nameof(GetVersioneWsController);
            try
            {
                _logger.Trace(debugName + " > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error(debugName + " > ECCEZIONE: " + ex);
            }

            }

        // Gestione richiesta HTTP POST
        // Esempio di richiesta ($ curl -X POST http://localhost:8090/api/web/GetVersioneWs)
        // Esempio di risposta: {"versione_ws":"1.14.3.9"}

        /// <summary>
        /// Gestione richiesta HTTP POST 
        /// </summary>
        /// <returns></returns>
        [HttpPost("/api/web/[controller]")]
        public GetVersioneWsResp PostGetVersioneWs()
        {
            GetVersioneWsResp versioneWsResp = new GetVersioneWsResp();
            string debugMessage = "";

            try
            {
                // Salva in log l'indirizzo IP remoto che ha effettuato la richiesta HTTP
                debugMessage = $" > Ricevuta richiesta da IP {(HttpContext.Features.Get<IHttpConnectionFeature>())?.RemoteIpAddress}";
                _logger.Debug(nameof(PostGetVersioneWs) + debugMessage);

                // Recupera la versione del rilascio
                string version_ws = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // The value is the version of the executing assembly, which is this service's own
                // build, and Version.ToString prints every defined component, so a four-part
                // version gives a string such as 1.14.3.9.
                debugMessage = $" > Versione web service: " + version_ws;
                _logger.Info(nameof(PostGetVersioneWs) + debugMessage);
                versioneWsResp.versione_ws = version_ws;

            }
            catch (Exception ex)
            {
                _logger.Error(nameof(PostGetVersioneWs) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                // On failure the prepared response is dropped, so the client gets 500 and no
                // versione_ws.
                versioneWsResp = null;
            }

            return versioneWsResp;

        }
    }
}
