/*
 * Serves a POST endpoint with no request body that lists every machine returned by the SelMacchine
 * query. Each row is logged and copied into a Macchina, with id, descrizione, id_impianto and
 * flag_dismesso carried over unchanged. An empty result logs a warning and still returns an empty
 * array. A failed connection, a failed query or an exception answers 500 with a null body, and the
 * connection opened for the request is closed in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetMacchine;
using WebService.Utilities;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// The action's template starts with "/", so the route resolves to /api/web/GetMacchine.
    /// </summary>
    [Route("/api/web/")]
    public class GetMacchineController : Controller
    {
        /// <summary>
        /// Static logger shared across all requests handled by this controller.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetMacchineControllerLogger");

        public GetMacchineController() //costruttore
        {
            string tag = "GetMacchineController";
            try
            {
                _logger.Trace($"{tag} > Costruttore");
            }
            catch (Exception e)
            {
                _logger.Error($"{tag} > ECCEZIONE: {e.ToString()}");
            }
        }

        [HttpPost("/api/web/[controller]")]
        public GetMacchineResp PostGetMacchine()
        {
            // Stays null only if the query method reports failure, which is distinct from finding
            // no machines.
            IEnumerable<SelMacchina> rows = null;
            GetMacchineResp resp = new GetMacchineResp();
            DbManagerStatoImpianto _db = null!;

            string infoMessage = "";

            try
            {
                infoMessage = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                
                _logger.Debug(nameof(PostGetMacchine) + infoMessage);

                _db = new DbManagerStatoImpianto();
                if (_db.Connect())
                {
                    // No parameters, so every machine is selected.
                    rows = _db.SelMacchineQuery("SelMacchine", null);

                    // Built before the null check so that an empty result still produces a
                    // non-null array.
                    List<Macchina> macchine = new List<Macchina>();

                    if (rows != null)
                    {
                        if (rows.Any()) // se ci sono risultati => popola risposta
                        {
                            foreach (SelMacchina row in rows)
                            {
                                // flag_dismesso is not part of this trace line, although it is
                                // copied into the response below.
                                infoMessage = String.Format(" > MACCHINA: id={0}, descrizione={1}, id_impianto={2}", row.id, row.descrizione, row.id_impianto);
                                _logger.Trace(nameof(PostGetMacchine) + infoMessage);

                                Macchina macchina = new Macchina();

                                macchina.id = row.id;
                                macchina.descrizione = row.descrizione;
                                macchina.id_impianto = row.id_impianto;
                                // Decommissioned machines are returned along with the others; the
                                // flag is only passed through.
                                macchina.flag_dismesso = row.flag_dismesso;

                                macchine.Add(macchina);
                            }
                        }
                        else
                        {
                            // No machines is a warning, not an error: the status stays unchanged
                            // and an empty array is returned.
                            infoMessage = string.Format(" > Nessuna MACCHINA trovata");
                            _logger.Warn(nameof(PostGetMacchine) + infoMessage);
                        }

                        // Reached for both the empty and the non-empty case.
                        resp.macchine = macchine.ToArray();
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetMacchine) + " > Errore in esecuzione query");
                        HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        // The body is cleared so that the client gets only the 500.
                        resp = null!;
                    }
                }
                else
                {
                    _logger.Error(nameof(PostGetMacchine) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    resp = null!;
                }

            }
            catch (Exception e)
            {
                // Any exception also ends in a 500 with no body, even if some machines had already
                // been mapped.
                _logger.Error(nameof(PostGetMacchine) + " > ECCEZIONE: " + e.ToString());
                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                resp = null!;
            }
            finally
            {
                // Runs on every path; ?. covers the case where _db was never created.
                _db?.Disconnect();
            }

            return resp;
        }
    }
}
