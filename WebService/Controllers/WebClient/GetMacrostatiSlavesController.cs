/*
 * Serves a POST endpoint that returns the operating macro-state of every slave, grouped by device
 * serial. The action opens a DbManagerStatoImpianto connection and runs the named query
 * SelAllStatiOperativiSlaves with no parameters. It then folds the flat rows into one
 * DispMacrostatiSlaves entry for each run of consecutive rows that share matricola_dispositivo. A
 * failed connection, a null query result or any exception sets status 500 and returns a null body,
 * and the connection is closed in finally once it has been created.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetMacrostatiSlaves;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetMacrostatiSlavesController : Controller
    {
        // ADD LOGGER
        private static NLogLogger _logger = new NLogLogger("WebGetMacrostatiSlavesControllerLogger");

        /// <summary>
        /// Only writes a trace line, so it logs once each time the framework builds the controller.
        /// </summary>
        public GetMacrostatiSlavesController()
        {
            var EVENTO = "GetMacrostatiSlavesController";
            try
            {
                _logger.Trace($"{EVENTO}" + $" > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error($"{EVENTO}" + $" > ECCEZIONE: " + ex);
            }
        }
        /// <summary>
        /// The template starts with '/', so it replaces the class-level route: the action answers
        /// POST /api/web/GetMacrostatiSlaves, with [controller] being the class name without its
        /// Controller suffix. No request body is read.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public GetMacrostatiSlavesResp PostGetMacrostatiSlaves()
        {
            System.Collections.Generic.IEnumerable<SelStatoOperativoSlave> results = null;
            GetMacrostatiSlavesResp response = new GetMacrostatiSlavesResp();
            DbManagerStatoImpianto db = null;
            var descr = "";

            try
            {
                // RemoteIpAddress is reached through ?., so a missing connection feature logs an
                // empty address instead of throwing.
                descr = string.Format(" > Ricevuta richiesta da IP {0}", this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug($"PostGetMacrostatiSlaves{descr}");

                // Created inside try, so a constructor failure also ends in the 500 branch; db
                // then stays null and finally skips Disconnect.
                db = new DbManagerStatoImpianto();

                if (db.Connect())
                {
                    results = db.SelStatiOperativiSlavesQuery("SelAllStatiOperativiSlaves", null);
                    System.Collections.Generic.List<DispMacrostatiSlaves> listDispositiviMacrostati = new System.Collections.Generic.List<DispMacrostatiSlaves>();
                    System.Collections.Generic.List<Macrostato> listMacrostati = new System.Collections.Generic.List<Macrostato>();
                    // Null marks a failed query and leads to 500. An empty sequence counts as
                    // success and yields an empty dispositivi array.
                    if (results != null)
                    {

                        if (results.Any())
                        {
                            // Grouping depends on row order: only consecutive rows with the same
                            // matricola_dispositivo are merged, so a device whose rows are not
                            // adjacent appears more than once. total is the row count, used to
                            // spot the last row. Example: for rows (A,1),(A,2),(B,1), the third
                            // row closes A with slaves 1 and 2 and starts B, and then count
                            // reaching 3 closes B with slave 1.
                            string prevDisp = null;
                            int count = 0;
                            int total = results.Count();
                            foreach (var item in results)
                            {
                                descr = string.Format(" > MACROSTATO SLAVE: matricola_dispositivo={0}, id_slave={1}, macrostato={2}", item.matricola_dispositivo, item.id_slave, item.macrostato);
                                _logger.Trace($"PostGetMacrostatiSlaves{descr}");

                                // A change of device flushes the macro-states gathered so far
                                // under the previous serial and starts a fresh list. The first row
                                // never flushes, because prevDisp is still null.
                                if (prevDisp != null && !prevDisp.Equals(item.matricola_dispositivo))
                                {
                                    // Close previous device
                                    DispMacrostatiSlaves ods = new DispMacrostatiSlaves();
                                    ods.matricola_dispositivo = prevDisp;
                                    ods.macrostati = listMacrostati.ToArray();
                                    listDispositiviMacrostati.Add(ods);

                                    listMacrostati = new System.Collections.Generic.List<Macrostato> { };
                                }

                                // Aggiungi macrostato
                                Macrostato os = new Macrostato();
                                prevDisp = item.matricola_dispositivo;
                                os.id_slave = item.id_slave;
                                os.macrostato = item.macrostato;
                                listMacrostati.Add(os);

                                // The last row is not followed by a device change that would flush
                                // it, so the final group is closed here once the running count
                                // reaches total.
                                if (++count >= total)
                                {
                                    // Close ultimo dispositivo
                                    DispMacrostatiSlaves last = new DispMacrostatiSlaves();
                                    last.matricola_dispositivo = prevDisp;
                                    last.macrostati = listMacrostati.ToArray();
                                    listDispositiviMacrostati.Add(last);
                                }
                            }
                        }
                        response.dispositivi = listDispositiviMacrostati.ToArray();
                    }
                    else
                    {
                        _logger.Error($"PostGetMacrostatiSlaves > Errore in esecuzione query");
                        this.HttpContext.Response.StatusCode = 500;
                        response = null;
                    }
                }
                else
                {
                    _logger.Error($"PostGetMacrostatiSlaves > Connessione a DB fallita");
                    this.HttpContext.Response.StatusCode = 500;
                    response = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"PostGetMacrostatiSlaves > ECCEZIONE: " + ex);
                this.HttpContext.Response.StatusCode = 500;
                response = null;
            }
            finally
            {
                // Runs after the catch as well as on success, releasing the connection whenever it
                // was created.
                if (db != null)
                    db.Disconnect();
            }
            return response;
        }
    }
}
