/*
 * Serves a POST endpoint that takes no request input, reads the SelAnagTipoDispSlave rows from the
 * database and returns them as TipoDispSlave items in a GetAnagTipiDispositiviOSlaveResp. The
 * action opens a DbManagerSetup connection, runs one select, copies each row field by field, and
 * disconnects in a finally block. A failed connection, a null query result or any exception each
 * end with an error log, status 500 and a null body. An empty result still succeeds, with an empty
 * array.
 */
using System;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

using FenriRio.Core.Logging;

using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetAnagTipiDispositiviOSlave;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// The action's template starts with '/', so it does not combine with this prefix; with
    /// [controller] substituted it resolves to /api/web/GetAnagTipiDispositiviOSlave.
    /// </summary>
    [Route("/api/web/")]
    public class GetAnagTipiDispositiviOSlaveController : Controller
    {
        /// <summary>
        /// Static, so one logger is shared by every controller instance and every concurrent
        /// request.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetAnagTipiDispositiviOSlaveControllerLogger");

        public GetAnagTipiDispositiviOSlaveController()
        {
                string msg = nameof(GetAnagTipiDispositiviOSlaveController);
                try
                {
                _logger.Trace(String.Format("{0} > Costruttore", msg));
                
                }
                catch (Exception e)
                {
                _logger.Error(String.Format("{0} > ECCEZIONE: {1}", msg, e));
                
                }
            }


            // POST /api/web/GetAnagTipiDispositiviOSlave
        [HttpPost("/api/web/[controller]")]
        public GetAnagTipiDispositiviOSlaveResp PostGetAnagTipiDispositiviOSlave()
        {
            

            System.Collections.Generic.IEnumerable<SelAnagTipoDispSlave> anagTipiDispSlave = null;
            GetAnagTipiDispositiviOSlaveResp resp = new GetAnagTipiDispositiviOSlaveResp();
            // Stays null until the DbManagerSetup constructor returns, which is what the finally
            // block tests before disconnecting.
            DbManagerSetup dbManager = null;
            string strMsg = "";

            try
            {
                strMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetAnagTipiDispositiviOSlave) + strMsg);

                dbManager = new DbManagerSetup();
                if (dbManager.Connect())
                {
                    anagTipiDispSlave = dbManager.SelAnagTipiDispositiviOSlave("SelAnagTipiDispSlave");

                    System.Collections.Generic.List<TipoDispSlave> tipi = new System.Collections.Generic.List<TipoDispSlave>();

                    // Null is treated as a failed query and answered with 500. An empty sequence
                    // is a valid answer: it only logs a warning and falls through to return an
                    // empty tipi array with the normal status.
                    if (anagTipiDispSlave != null)
                    {
                        if (anagTipiDispSlave.Any())
                        {
                            foreach (var ad in anagTipiDispSlave)
                            {
                                strMsg = String.Format(" > TIPO DISPOSITIVO/SLAVE: id={0}, descrizione={1}, flag_dispositivo={2}, url={3}, tipo_configurazione={4}, sec_timeout_connessione={5}",
                                    ad.id, ad.descrizione, ad.flag_dispositivo, ad.url, ad.tipo_configurazione, ad.sec_timeout_connessione);
                                _logger.Trace(nameof(PostGetAnagTipiDispositiviOSlave) + strMsg);

                                // Each row is copied into a response model object, so the
                                // serialized reply is built from TipoDispSlave, not from the
                                // data-layer type.
                                TipoDispSlave td = new TipoDispSlave();
                                td.id = ad.id;
                                td.descrizione = ad.descrizione;
                                td.flag_dispositivo = ad.flag_dispositivo;
                                td.url = ad.url;
                                td.tipo_configurazione = ad.tipo_configurazione;
                                td.sec_timeout_connessione = ad.sec_timeout_connessione;

                                tipi.Add(td);
                            }
                        }
                        else
                        {
                            strMsg = String.Format(" > Nessun TIPO DISPOSITIVO/SLAVE trovato in anagrafica");
                            _logger.Warn(nameof(PostGetAnagTipiDispositiviOSlave) + strMsg);
                        }
                        resp.tipi = tipi.ToArray();
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetAnagTipiDispositiviOSlave) + " > Errore in esecuzione query");
                        HttpContext.Response.StatusCode = 500;
                        resp = null;
                    }
                }
                else
                {
                    _logger.Error(nameof(PostGetAnagTipiDispositiviOSlave) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    resp = null;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(nameof(PostGetAnagTipiDispositiviOSlave) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                resp = null;
            }
            finally
            {
                // Runs after success, after a false Connect and after an exception; the only time
                // it is skipped is when the DbManagerSetup constructor itself threw.
                if (dbManager != null)
                {
                    dbManager.Disconnect();
                }
            }

            return resp;
        }
    }
}
