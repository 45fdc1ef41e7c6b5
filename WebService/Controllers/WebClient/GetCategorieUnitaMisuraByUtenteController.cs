/*
 * Returns, for one user id, the category and unit-of-measure pairs stored for that user, through a
 * POST endpoint. The handler checks the request, opens a DbManagerStatoImpianto connection, runs
 * the stored query SelCategorieUnitaMisuraByUtente with the user id as its only input parameter,
 * and copies each returned row into a CategoriaUnitaMisura in the response. Every failure path
 * sets an HTTP status code and returns null instead of a response object. The connection is
 * released in a finally block whether or not the query succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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

using WebService.Models.WebClient.AssocCategorieUnitaMisura;
using WebService.Models.WebClient.GetCategorieUnitaMisuraByUtente;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// The method's route template starts with a slash, so ASP.NET Core does not join it to this
    /// class-level prefix. The endpoint is /api/web/GetCategorieUnitaMisuraByUtente, with
    /// [controller] replaced by the class name minus "Controller".
    /// </summary>
    [Route("/api/web/")]
    public class GetCategorieUnitaMisuraByUtenteController : Controller
    {
        // Logger
        private static NLogLogger _logger = new NLogLogger("WebGetCategorieUnitaMisuraByUtenteControllerLogger");

        // Costruttore
        public GetCategorieUnitaMisuraByUtenteController()
        {
            // ASP.NET Core creates a new controller instance for each request, so this trace entry
            // appears once per call, while the static logger is shared by all instances.
            String newLogString = "GetCategorieUnitaMisuraByUtenteController";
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
        public GetCategorieUnitaMisuraByUtenteResp PostGetCategorieUnitaMisuraByUtente([FromBody]GetCategorieUnitaMisuraByUtenteReq jsonReq)
        {
            IEnumerable<SelAssocUtenteCategoriaUnitaMisura> rowsSetCategorieUnitaMisuraUtente = null;
            GetCategorieUnitaMisuraByUtenteResp jsonResp = new GetCategorieUnitaMisuraByUtenteResp();
            // Declared outside the try so the finally block can reach it. It stays null if
            // construction throws, and then no disconnect is attempted.
            DbManagerStatoImpianto dbMng = null;

            String newLogString = "";
            try
            {
                // Log
                newLogString = String.Format(" > Ricevuta richiesta da IP {0}",
                    this.HttpContext.Features?.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetCategorieUnitaMisuraByUtente) + newLogString);

                // A missing body, or a body without id_utente, is rejected with 406 before any
                // database work. The rejected request is still serialized into the error log.
                if (jsonReq == null || !jsonReq.id_utente.HasValue)
                {
                    newLogString = String.Format(" > Errore in JSON ricevuto: {0}",
                        Utils.ObjectToJsonString(typeof(GetCategorieUnitaMisuraByUtenteReq), jsonReq));
                    _logger.Error(nameof(PostGetCategorieUnitaMisuraByUtente) + newLogString);
                    this.HttpContext.Response.StatusCode = 406; // Not Acceptable
                    jsonResp = null;
                }
                else
                {
                    // Log
                    newLogString = String.Format(" > JSON GetCategorieUnitaMisuraByUtenteReq ricevuto: {0}",
                        Utils.ObjectToJsonString(typeof(GetCategorieUnitaMisuraByUtenteReq), jsonReq));
                    _logger.Info(nameof(PostGetCategorieUnitaMisuraByUtente) + newLogString);

                    // Connessione al DB per richiesta dati
                    dbMng = new DbManagerStatoImpianto();
                    // A false return leads to the 500 branch below, and an exception thrown here
                    // is caught by the outer handler.
                    if (dbMng.Connect())
                    {
                        Parameter[] spPars = new Parameter[1];
                        spPars[0] = new Parameter(
                            "param_id_utente",
                            jsonReq.id_utente,
                            System.Data.ParameterDirection.Input);

                        // Esegue la query
                        rowsSetCategorieUnitaMisuraUtente = dbMng.SelAssocCategorieUnitaMisuraQuery(
                            "SelCategorieUnitaMisuraByUtente", spPars);

                        List<CategoriaUnitaMisura> listCategorie = new List<CategoriaUnitaMisura>();
                        // A null row set counts as a query failure and gives 500. An empty row set
                        // is a valid answer: the user gets an empty preferenze array with status
                        // 200, and a warning is logged.
                        if (rowsSetCategorieUnitaMisuraUtente != null)
                        {
                            if (rowsSetCategorieUnitaMisuraUtente.Any())
                            {
                                foreach (SelAssocUtenteCategoriaUnitaMisura row in rowsSetCategorieUnitaMisuraUtente)
                                {
                                    newLogString = String.Format(" > CATEGORIA-UNITA' MISURA: id_utente={0}, id_categoria={1}, id_unita_misura={2}", row.id_utente, row.id_categoria, row.id_unita_misura);
                                    _logger.Trace(nameof(PostGetCategorieUnitaMisuraByUtente) + newLogString);

                                    // Only id_categoria and id_unita_misura go into the response;
                                    // the row's id_utente is written to the trace log only.
                                    CategoriaUnitaMisura categUnMisura = new CategoriaUnitaMisura();
                                    categUnMisura.id_categoria = row.id_categoria;
                                    categUnMisura.id_unita_misura = row.id_unita_misura;

                                    listCategorie.Add(categUnMisura);
                                }
                            }
                            else
                            {
                                // Nessun record trovato
                                newLogString = String.Format(" > Nessuna CATEGORIA-UNITA' MISURA trovata");
                                _logger.Warn(nameof(PostGetCategorieUnitaMisuraByUtente) + newLogString);
                            }

                            // Assegna la CATEGORIA-UNITA' MISURA  all'oggetto di risposta
                            jsonResp.preferenze = listCategorie.ToArray();
                        }
                        else
                        {
                            // Errore in esecuzione query
                            _logger.Error(nameof(PostGetCategorieUnitaMisuraByUtente) + " > Errore in esecuzione query");
                            this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                            jsonResp = null;
                        }
                    }
                    else
                    {
                        // Connessione a DB fallita
                        _logger.Error(nameof(PostGetCategorieUnitaMisuraByUtente) + " > Connessione a DB fallita");
                        this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                        jsonResp = null;
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(nameof(PostGetCategorieUnitaMisuraByUtente) + " > ECCEZIONE: " + exc);
                this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                jsonResp = null;
            }
            finally
            {
                // This runs on every path after the manager is created, so Disconnect is also
                // called when Connect returned false or the query threw.
                if (dbMng != null)
                {
                    dbMng.Disconnect();
                }
            }

            // A null return means failure, and the status code set earlier, 406 or 500, tells the
            // client which kind.
            return jsonResp;
        }
    }
}
