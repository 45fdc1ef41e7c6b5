/*
 * Handles a POST with no body that returns the whole alarm catalogue, read by the SelAnagAllarmi
 * stored procedure through a per-request DbManagerSetup. Each result row is logged and copied
 * field by field into an Allarme, and the collected list becomes the response's allarmi array. The
 * read runs without a transaction. A null query result, a failed connection or an exception each
 * give 500 with a null body, while an empty result is still a success with an empty array. The
 * manager is disconnected in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

using WebService.Models.WebClient.GetAnagAllarmi;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Controller per la funzionalità GetAnagAllarmi.
    /// </summary>
    [Route("/api/web/")]
    public class GetAnagAllarmiController : Controller
    {
        private static NLogLogger _logger = new NLogLogger("WebGetAnagAllarmiControllerLogger");

        /// <summary>
        /// Costruttore.
        /// </summary>
        public GetAnagAllarmiController()
        {
            // Logging
            string strMsg = "GetAnagAllarmiController";

            // Only logs construction; the catch keeps a logging failure from breaking controller
            // creation.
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
        /// Ricerca descrizione ed altri dati di un allarme.
        /// </summary>       
        /// <returns>Oggetto JSON di risposta.</returns>
        [HttpPost("/api/web/[controller]")]
        public GetAnagAllarmiResp PostGetAnagAllarmi()
        {
            // Stored Procedure
            IEnumerable<SelAnagAllarme> selAnagAllarmiRes = null;

            // Output
            GetAnagAllarmiResp jsonResp = new GetAnagAllarmiResp();
            // Null until the connection attempt, so the finally block disconnects only a manager
            // that was actually created.
            DbManagerSetup dbManagerS = null;
            string strOut = "";

            try
            {
                // Logging su IP
                strOut = String.Format(" > Ricevuta richiesta da IP {0}",
                                       this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostGetAnagAllarmi" + strOut);
                

                // Connessione a DB
                dbManagerS = new DbManagerSetup();
                // A failed Connect skips the query and answers 500; there is no retry.
                if (dbManagerS.Connect())
                {
                    // Eseguo stored procedure
                    selAnagAllarmiRes = dbManagerS.SelAnagAllarmiQuery("SelAnagAllarmi");

                    // Analisi output
                    List<Allarme> allarmi = new List<Allarme>();
                    // A null enumerable is how the query reports failure; an enumerable with no
                    // rows is a valid, empty answer.
                    if (selAnagAllarmiRes != null)
                    {
                        // Controllo se vi sono risultati nel SELECT
                        if (selAnagAllarmiRes.Any())
                        {
                            // Trovati risultati: estraggo dati di ogni allarme
                            foreach (SelAnagAllarme selAnagAllarmiEl in selAnagAllarmiRes)
                            {
                                // Log
                                strOut = String.Format(" > ALLARME: id_tipo_dispositivo_o_slave={0}, id_allarme={1}, descrizione={2}, gravita={3}",
                                                       selAnagAllarmiEl.id_tipo_dispositivo_o_slave, selAnagAllarmiEl.id_allarme,
                                                       selAnagAllarmiEl.descrizione, selAnagAllarmiEl.gravita);
                                _logger.Trace("PostGetAnagAllarmi" + strOut);

                                // Popolo un singolo Allarme in output
                                Allarme allarme = new Allarme();
                                // Five fields are copied, including mask_sottotipi, which the log
                                // line above leaves out; rows keep the order in which the query
                                // enumerates them, so three rows give a three-element array in
                                // that order.
                                allarme.id_tipo_dispositivo_o_slave = selAnagAllarmiEl.id_tipo_dispositivo_o_slave;
                                allarme.id_allarme = selAnagAllarmiEl.id_allarme;
                                allarme.descrizione = selAnagAllarmiEl.descrizione;
                                allarme.gravita = selAnagAllarmiEl.gravita;
                                allarme.mask_sottotipi = selAnagAllarmiEl.mask_sottotipi;
                                allarmi.Add(allarme);
                            }
                        }
                        else
                        {
                            // Non ho trovato allarmi nell'anagrafica
                            strOut = String.Format(" > Nessun ALLARME trovato in anagrafica");
                            // Only a warning: execution falls through and the response carries an
                            // empty, non-null allarmi array.
                            _logger.Warn("PostGetAnagAllarmi" + strOut);
                        }

                        // Preparo risposta positiva
                        jsonResp.allarmi = allarmi.ToArray();
                    }
                    else
                    {
                        // Preparo JSON di risposta come errore query
                        _logger.Error("PostGetAnagAllarmi > Errore in esecuzione query");
                        base.HttpContext.Response.StatusCode = 500;
                        // Discards the preallocated response so the client sees a null body with
                        // the 500 status.
                        jsonResp = null;
                    }
                }
                else
                {
                    // Connessione fallita
                    _logger.Error("PostGetAnagAllarmi > Connessione a DB fallita");
                    base.HttpContext.Response.StatusCode = 500;
                    jsonResp = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("PostGetAnagAllarmi > ECCEZIONE: " + ex);
                // Eccezione
                base.HttpContext.Response.StatusCode = 500;
                // Any exception, whether from logging, the query or the row mapping, gives the
                // same null body and 500 as a query error.
                jsonResp = null;
            }
            finally
            {
                // Disconnessione da DB                
                if (dbManagerS != null)
                    dbManagerS.Disconnect();
            }

            // Either the filled response or null; only the status code tells the two apart.
            return jsonResp;
        }
    }
}
