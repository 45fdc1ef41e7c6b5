/*
 * Provides a POST endpoint that returns the SelAnagVariabile rows as Variabile items in a
 * GetAnagVariabiliResp. A DbManagerSetup connection is opened per request and the select is run.
 * Each row is traced and its fifteen fields are copied, and the connection is closed in a finally
 * block. A failed connection, a null result or an exception gives status 500 and a null body. An
 * empty result gives a successful response with an empty variabili array.
 */
using System;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

using FenriRio.Core.Logging;

using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetAnagVariabili;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetAnagVariabiliController : Controller
    {
        /// <summary>
        /// Static, so it is created once and reused by every instance of this controller.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetAnagVariabiliControllerLogger");

        public GetAnagVariabiliController()
        {
                string msg = nameof(GetAnagVariabiliController);
                try
                {
                _logger.Trace(String.Format("{0} > Costruttore", msg));
                
                }
                catch (Exception e)
                {
                _logger.Error(String.Format("{0} > ECCEZIONE: {1}", msg, e));
                
                }
            }


            // POST /api/web/GetAnagVariabili
        [HttpPost("/api/web/[controller]")]
        public GetAnagVariabiliResp PostGetAnagVariabili()
        {
            // Declared outside try so that it stays null unless the query call completes.
            System.Collections.Generic.IEnumerable<SelAnagVariabile> anagVariabili = null;
            GetAnagVariabiliResp resp = new GetAnagVariabiliResp();
            // Null until construction succeeds; the finally block depends on this to decide
            // whether to disconnect.
            DbManagerSetup dbManager = null;
            string strMsg = "";

            try
            {
                strMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetAnagVariabili) + strMsg);

                dbManager = new DbManagerSetup();
                // A false return is handled as a connection failure with status 500 and no query
                // is attempted, but Disconnect is still called in finally.
                if (dbManager.Connect())
                {
                    anagVariabili = dbManager.SelAnagVariabiliQuery("SelAnagVariabili");

                    System.Collections.Generic.List<Variabile> variabili = new System.Collections.Generic.List<Variabile>();

                    // Null means the query failed and leads to 500. A non-null but empty sequence
                    // is accepted and returns an empty array.
                    if (anagVariabili != null)
                    {
                        if (anagVariabili.Any())
                        {
                            foreach (var ad in anagVariabili)
                            {
                                // Placeholders {0} to {14} are matched by position to the fifteen
                                // arguments. When a field is added, the placeholder and the
                                // argument must go in the same position, or String.Format throws
                                // FormatException for an index beyond the arguments.
                                strMsg = String.Format(" > VARIABILE: id_tipo_dispositivo_o_slave={0}, id_variabile={1}, descrizione={2}, unita_misura={3}, id_rappresentazione={4}, fattore_divisione={5}, numero_decimali={6}, livello_profilo={7}, ordine_visualizzazione={8}, mod_visualizzazione={9}, val_min={10}, val_max={11}, id_categoria={12}, mask_sottotipi={13}, id_variabile_condizionante={14}",
                                    ad.id_tipo_dispositivo_o_slave, ad.id_variabile, ad.descrizione, ad.unita_misura, 
                                    ad.id_rappresentazione, ad.fattore_divisione, ad.numero_decimali, ad.livello_profilo,
                                    ad.ordine_visualizzazione, ad.mod_visualizzazione, ad.val_min, ad.val_max, ad.id_categoria, ad.mask_sottotipi, ad.id_parametro_condizionante);
                                _logger.Trace(nameof(PostGetAnagVariabili) + strMsg);

                                // Fifteen assignments, one per property, with no conversion; a
                                // property added to Variabile stays at its default unless it is
                                // assigned here.
                                Variabile v = new Variabile();
                                v.id_tipo_dispositivo_o_slave = ad.id_tipo_dispositivo_o_slave;
                                v.id_variabile = ad.id_variabile;
                                v.descrizione = ad.descrizione;
                                v.unita_misura = ad.unita_misura;
                                v.id_rappresentazione = ad.id_rappresentazione;
                                v.fattore_divisione = ad.fattore_divisione;
                                v.numero_decimali = ad.numero_decimali;
                                v.livello_profilo = ad.livello_profilo;
                                v.ordine_visualizzazione = ad.ordine_visualizzazione;
                                v.mod_visualizzazione = ad.mod_visualizzazione;
                                v.val_min = ad.val_min;
                                v.val_max = ad.val_max;
                                v.id_categoria = ad.id_categoria;
                                v.mask_sottotipi = ad.mask_sottotipi;
                                v.id_parametro_condizionante = ad.id_parametro_condizionante;

                                variabili.Add(v);
                            }
                        }
                        else
                        {
                            strMsg = String.Format(" > Nessuna VARIABILE trovata in anagrafica");
                            _logger.Warn(nameof(PostGetAnagVariabili) + strMsg);
                        }
                        // Filled on both the populated and the empty path, so a successful reply
                        // always carries an array, possibly of length zero.
                        resp.variabili = variabili.ToArray();
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetAnagVariabili) + " > Errore in esecuzione query");
                        HttpContext.Response.StatusCode = 500;
                        resp = null;
                    }
                }
                else
                {
                    _logger.Error(nameof(PostGetAnagVariabili) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    resp = null;
                }

            }
            catch (Exception ex)
            {
                // The exception text is written only to the log; the client sees just status 500
                // and a null body.
                _logger.Error(nameof(PostGetAnagVariabili) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                resp = null;
            }
            finally
            {
                // Closes the connection on every path where a DbManagerSetup was constructed.
                if (dbManager != null)
                {
                    dbManager.Disconnect();
                }
            }

            return resp;
        }
    }
}
