/*
 * Serves a POST endpoint that lists every slave returned by the SelSlaves query, grouped by device
 * serial. The action opens a DbManagerStatoImpianto connection and runs the query. It then folds
 * the flat rows into one DispSlaves entry for each run of consecutive rows with the same
 * matricola_dispositivo, each entry holding the Slave records of that device. Last-update
 * timestamps pass through Utils.IsValidDate before being copied. A failed connection, a null query
 * result or any exception sets status 500 with a null body, and the connection is closed in
 * finally once created.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using FenriRio.Core.Logging;
using WebService.DbManagement.SelectResults;
using System.Collections.Generic;
using WebService.DbManagement;
using WebService.Models.WebClient.GetSlaves;
using WebService.Utilities;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetSlavesController : Controller
    {
        // ADD LOGGER
        private static NLogLogger _logger = new NLogLogger("WebGetSlavesControllerLogger");

        public GetSlavesController()
        {
            var EVENTO = "GetSlavesController";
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
        /// Absolute template: the action answers POST /api/web/GetSlaves and reads no request body.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public GetSlavesResp PostGetSlaves()
        {
            IEnumerable<SelSlave> results = null;
            GetSlavesResp response = new GetSlavesResp();
            DbManagerStatoImpianto db = null;
            var descr = "";

            try
            {
                descr = string.Format(" > Ricevuta richiesta da IP {0}", this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug($"PostGetSlaves{descr}");

                db = new DbManagerStatoImpianto();

                // A false return from Connect, not an exception, marks a failed connection. That
                // case goes to the else branch with 500.
                if (db.Connect())
                {
                    // Here the query is called by name alone, with no parameter array.
                    results = db.SelSlavesQuery("SelSlaves");
                    List<DispSlaves> listDispositiviSlaves = new List<DispSlaves>();
                    System.Collections.Generic.List<Slave> listSlaves = new System.Collections.Generic.List<Slave>();
                    if (results != null)
                    {

                        // A non-null but empty result skips the loop and returns an empty
                        // dispositivi array with the default status.
                        if (results.Any())
                        {
                            // prevDisp holds the serial of the group being built, and total is the
                            // row count, used to spot the last row. Only adjacent rows with equal
                            // serials are merged: rows (D1,1),(D1,2),(D2,5),(D1,3) give three
                            // groups, D1 with 1 and 2, D2 with 5, and D1 again with 3.
                            string prevDisp = null;
                            int count = 0;
                            int total = results.Count();
                            foreach (var item in results)
                            {
                                descr = string.Format(" > SLAVE: matricola_dispositivo={0}, id_slave={1}, tipo_slave={2}, ts_ultimo_aggiornamento={3}, nome_slave={4}", item.matricola_dispositivo, item.id_slave, item.tipo_slave, item.ts_ultimo_aggiornamento, item.nome_slave);
                                _logger.Trace($"PostGetSlaves{descr}");

                                // When the serial changes, emit the previous device with the
                                // slaves gathered so far, then start a new list for the next
                                // group.
                                if (prevDisp != null && !prevDisp.Equals(item.matricola_dispositivo))
                                {
                                    // Close previous device
                                    DispSlaves ods = new DispSlaves();
                                    ods.matricola_dispositivo = prevDisp;
                                    ods.slaves = listSlaves.ToArray();
                                    listDispositiviSlaves.Add(ods);

                                    listSlaves = new System.Collections.Generic.List<Slave> { };
                                }

                                // Aggiungi slave
                                Slave os = new Slave();
                                prevDisp = item.matricola_dispositivo;
                                os.id_slave = item.id_slave;
                                os.tipo_slave = item.tipo_slave;
                                // A timestamp that fails Utils.IsValidDate is not copied, leaving
                                // the Slave field at its default.
                                if (Utils.IsValidDate(item.ts_ultimo_aggiornamento))
                                    os.ts_ultimo_aggiornamento = item.ts_ultimo_aggiornamento;
                                os.nome = item.nome_slave;
                                listSlaves.Add(os);

                                // The final group is never followed by a serial change, so it is
                                // emitted when the running count reaches total. With one row,
                                // count 1 >= total 1 emits it at once.
                                if (++count >= total)
                                {
                                    // Close ultimo dispositivo
                                    DispSlaves last = new DispSlaves();
                                    last.matricola_dispositivo = prevDisp;
                                    last.slaves = listSlaves.ToArray();
                                    listDispositiviSlaves.Add(last);
                                }
                            }
                        }
                        response.dispositivi = listDispositiviSlaves.ToArray();
                    }
                    else
                    {
                        _logger.Error($"PostGetSlaves > Errore in esecuzione query");
                        this.HttpContext.Response.StatusCode = 500;
                        response = null;
                    }
                }
                else
                {
                    _logger.Error($"PostGetSlaves > Connessione a DB fallita");
                    this.HttpContext.Response.StatusCode = 500;
                    response = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"PostGetSlaves > ECCEZIONE: " + ex);
                this.HttpContext.Response.StatusCode = 500;
                response = null;
            }
            finally
            {
                // Runs on success, on error and after exceptions, so the connection is released
                // whenever it was created.
                if (db != null)
                    db.Disconnect();
            }
            return response;
        }
    }
}
