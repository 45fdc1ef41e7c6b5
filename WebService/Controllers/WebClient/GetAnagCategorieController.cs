/*
 * Handles a POST with no body that returns the category catalogue, read by the SelAnagCategorie
 * stored procedure through a per-request DbManagerSetup. The route comes from the controller name,
 * so the action's method name has no effect on the URL /api/web/GetAnagCategorie. Each row's id,
 * descrizione and id_unita_misura_default are logged and copied into a Categoria, and the list
 * becomes the response's categorie array. There is no transaction. A failed connection, a null
 * query result or an exception gives 500 with a null body, while an empty catalogue gives an empty
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

using WebService.Models.WebClient.GetAnagCategorie;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Controller per la funzionalità GetAnagCategorie.
    /// </summary>
    [Route("/api/web/")]
    public class GetAnagCategorieController : Controller
    {
        private static NLogLogger _logger = new NLogLogger("WebGetAnagCategorieControllerLogger");

        /// <summary>
        /// Costruttore.
        /// </summary>
        public GetAnagCategorieController()
        {
            // Logging
            string strMsg = "GetAnagCategorieController";

            // Only logs construction; the catch stops a logging failure from breaking controller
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
        /// Ricerca descrizione ed altri dati di una categoria.
        /// </summary>       
        /// <returns>Oggetto JSON di risposta.</returns>
        [HttpPost("/api/web/[controller]")]
        public GetAnagCategorieResp PosGetAnagCategorie()
        {
            // Stored Procedure
            IEnumerable<SelAnagCategoria> selAnagCategorieRes = null;

            // Output
            GetAnagCategorieResp jsonResp = new GetAnagCategorieResp();
            // Stays null if an exception is thrown before it is constructed, and the finally block
            // then skips Disconnect.
            DbManagerSetup dbManagerS = null;
            string strOut = "";

            try
            {
                // Logging su IP
                strOut = String.Format(" > Ricevuta richiesta da IP {0}",
                                       this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                // Log lines use the PostGetAnagCategorie prefix rather than the method name, so
                // searches in the log must use that prefix.
                _logger.Debug("PostGetAnagCategorie" + strOut);
                

                // Connessione a DB
                dbManagerS = new DbManagerSetup();
                if (dbManagerS.Connect())
                {
                    // Eseguo stored procedure
                    selAnagCategorieRes = dbManagerS.SelAnagCategorieQuery("SelAnagCategorie");

                    // Analisi output
                    List<Categoria> categorie = new List<Categoria>();
                    // Null signals a query failure and leads to 500; any non-null result, even one
                    // with zero rows, produces a success response.
                    if (selAnagCategorieRes != null)
                    {
                        // Controllo se vi sono risultati nel SELECT
                        if (selAnagCategorieRes.Any())
                        {
                            // Trovati risultati: estraggo dati di ogni categoria
                            foreach (SelAnagCategoria selAnagCategorieEl in selAnagCategorieRes)
                            {
                                // Log
                                strOut = String.Format(" > CATEGORIE: id={0}, descrizione={1}, id_unita_misura_default={2}",
                                                       selAnagCategorieEl.id, selAnagCategorieEl.descrizione, selAnagCategorieEl.id_unita_misura_default);
                                _logger.Trace("PostGetAnagCategorie" + strOut);

                                // Popolo una singola categoria in output
                                Categoria categoria = new Categoria();
                                // The three copied fields match the three logged above; for
                                // example, two rows give a two-element categorie array in
                                // enumeration order.
                                categoria.id = selAnagCategorieEl.id;
                                categoria.descrizione = selAnagCategorieEl.descrizione;
                                categoria.id_unita_misura_default = selAnagCategorieEl.id_unita_misura_default;
                                categorie.Add(categoria);
                            }
                        }
                        else
                        {
                            // Non ho trovato categorie nell'anagrafica
                            strOut = String.Format(" > Nessuna CATEGORIA trovata in anagrafica");
                            // Falls through to assign an empty categorie array, so clients get an
                            // empty list here rather than null.
                            _logger.Warn("PostGetAnagCategorie" + strOut);
                        }

                        // Preparo risposta positiva
                        jsonResp.categorie = categorie.ToArray();
                    }
                    else
                    {
                        // Preparo JSON di risposta come errore query
                        _logger.Error("PostGetAnagCategorie > Errore in esecuzione query");
                        base.HttpContext.Response.StatusCode = 500;
                        // Drops the preallocated response so the client receives a null body
                        // together with 500.
                        jsonResp = null;
                    }
                }
                else
                {
                    // Connessione fallita
                    _logger.Error("PostGetAnagCategorie > Connessione a DB fallita");
                    base.HttpContext.Response.StatusCode = 500;
                    // A connection failure is reported exactly like a query failure: 500 and a
                    // null body.
                    jsonResp = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("PostGetAnagCategorie > ECCEZIONE: " + ex);
                // Eccezione
                base.HttpContext.Response.StatusCode = 500;
                jsonResp = null;
            }
            finally
            {
                // Disconnessione da DB                
                if (dbManagerS != null)
                    dbManagerS.Disconnect();
            }

            // Null whenever a 500 has been set, otherwise the response with its categorie array.
            return jsonResp;
        }
    }
}
