/*
 * Exposes a POST endpoint that lists SelAnagValoreParametroCondizionante rows as
 * ValoreParametroCondizionante items in a GetAnagValoriParametriCondizionantiResp. It opens a
 * DbManagerSetup connection, runs the select, and logs each row before copying its eight fields.
 * The connection is closed in finally. Errors are reported only through the log, status 500 and a
 * null body. The caller gets no error text.
 */
using System;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

using FenriRio.Core.Logging;

using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetAnagValoriParametriCondizionanti;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetAnagValoriParametriCondizionantiController : Controller
    {
        /// <summary>
        /// Static and shared across all requests handled by this controller type.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetAnagValoriParametriCondizionantiControllerLogger");

        public GetAnagValoriParametriCondizionantiController()
        {
                string msg = nameof(GetAnagValoriParametriCondizionantiController);
                try
                {
                _logger.Trace(String.Format("{0} > Costruttore", msg));
                
                }
                catch (Exception e)
                {
                _logger.Error(String.Format("{0} > ECCEZIONE: {1}", msg, e));
                
                }
            }


            // POST /api/web/GetAnagValoriParametriCondizionanti
        [HttpPost("/api/web/[controller]")]
        public GetAnagValoriParametriCondizionantiResp PostGetAnagValoriParametriCondizionanti()
        {
            

            System.Collections.Generic.IEnumerable<SelAnagValoreParametroCondizionante> anagValoriParametri = null;
            GetAnagValoriParametriCondizionantiResp resp = new GetAnagValoriParametriCondizionantiResp();
            DbManagerSetup dbManager = null;
            string strMsg = "";

            try
            {
                strMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetAnagValoriParametriCondizionanti) + strMsg);

                dbManager = new DbManagerSetup();
                if (dbManager.Connect())
                {
                    // Runs on the connection opened just above, so it must stay after a successful
                    // Connect. The string argument is passed to the data layer exactly as written.
                    anagValoriParametri = dbManager.SelAnagValoriParametriCondizionantiQuery("SelAnagValoriParametriCondizionanti");

                    System.Collections.Generic.List<ValoreParametroCondizionante> valoriParametri = new System.Collections.Generic.List<ValoreParametroCondizionante>();

                    if (anagValoriParametri != null)
                    {
                        // Separates "no rows" from "query failed": only the null case outside this
                        // block produces 500, and this empty case returns an empty valori array
                        // with a warning.
                        if (anagValoriParametri.Any())
                        {
                            foreach (var ad in anagValoriParametri)
                            {
                                // The eight placeholders {0} to {7} match the eight arguments by
                                // position; a placeholder index with no matching argument would
                                // make String.Format throw, which the catch below would turn into
                                // a 500.
                                strMsg = String.Format(" > PARAMETRO CONDIZIONANTE: id_tipo_dispositivo_o_slave={0}, id_parametro={1}, valore_parametro={2}, fattore_divisione={3}, numero_decimali={4}, unita_misura={5}, val_min={6}, val_max={7}",
                                    ad.id_tipo_dispositivo_o_slave, ad.id_parametro, ad.valore_parametro, 
                                    ad.fattore_divisione, ad.numero_decimali, ad.unita_misura, ad.val_min, ad.val_max);
                                _logger.Trace(nameof(PostGetAnagValoriParametriCondizionanti) + strMsg);

                                // Each field is copied one to one without conversion, so values
                                // such as fattore_divisione and val_min reach the client exactly
                                // as the select returned them.
                                ValoreParametroCondizionante vpc = new ValoreParametroCondizionante();
                                vpc.id_tipo_dispositivo_o_slave = ad.id_tipo_dispositivo_o_slave;
                                vpc.id_parametro = ad.id_parametro;
                                vpc.valore_parametro = ad.valore_parametro;
                                vpc.fattore_divisione = ad.fattore_divisione;
                                vpc.numero_decimali = ad.numero_decimali;
                                vpc.unita_misura = ad.unita_misura;
                                vpc.val_min = ad.val_min;
                                vpc.val_max = ad.val_max;
                                
                                valoriParametri.Add(vpc);
                            }
                        }
                        else
                        {
                            strMsg = String.Format(" > Nessuna VALORE PARAMETRO CONDIZIONANTE trovato in anagrafica");
                            _logger.Warn(nameof(PostGetAnagValoriParametriCondizionanti) + strMsg);
                        }
                        // Built from the list even when no rows were added, so valori is never
                        // null on a successful response.
                        resp.valori = valoriParametri.ToArray();
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetAnagValoriParametriCondizionanti) + " > Errore in esecuzione query");
                        HttpContext.Response.StatusCode = 500;
                        resp = null;
                    }
                }
                else
                {
                    _logger.Error(nameof(PostGetAnagValoriParametriCondizionanti) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    resp = null;
                }

            }
            catch (Exception ex)
            {
                // Also catches failures from the query call, the row copying and the logging
                // inside the loop. Any rows collected so far are dropped, because resp is replaced
                // by null.
                _logger.Error(nameof(PostGetAnagValoriParametriCondizionanti) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                resp = null;
            }
            finally
            {
                // Disconnect is attempted whenever a DbManagerSetup was created, including after a
                // false Connect, so the connection is closed on every path past construction.
                if (dbManager != null)
                {
                    dbManager.Disconnect();
                }
            }

            return resp;
        }
    }
}
