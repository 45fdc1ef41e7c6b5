/*
 * Serves a POST endpoint that returns the live detail of one device or one of its slaves: its
 * operative state, its current variables and its active alarms. The request's
 * matricola_dispositivo and id_slave go into one parameter array that three successive queries
 * share, all on a DbManagerStatoImpianto opened for this request. An id_slave of 0 picks the
 * device-level state query, and any other value picks the slave-level one. Each query fills its
 * own section of the response independently, and the connection is closed in finally whichever
 * path is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetDettaglioByDispSlave;
using WebService.Utilities;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Prefix at class level; the action's template starts with "/", so it is used as an absolute
    /// route, giving /api/web/GetDettaglioByDispSlave.
    /// </summary>
    [Route("/api/web/")]
    public class GetDettaglioByDispSlaveController : Controller
    {
        /// <summary>
        /// Static, so every controller instance and every request of this class share one logger.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetDettaglioByDispSlaveControllerLogger");

        /// <summary>
        /// ASP.NET Core builds a controller for each request, so this trace appears once per call;
        /// the try keeps a logging failure from aborting construction.
        /// </summary>
        public GetDettaglioByDispSlaveController() //costruttore
        {
            string tag = "GetDettaglioByDispSlaveController";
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
        public GetDettaglioByDispSlaveResp PostGetDettaglioByDispSlave([FromBody]GetDettaglioByDispSlaveReq jsonReq)
        {
            // These stay null until their query runs; a null return from a query method is read as
            // a failed query, which is distinct from an empty result.
            IEnumerable<SelDispositivo> rows_disp = null;
            IEnumerable<SelStatoOperativoSlave> rows_stat = null;
            IEnumerable<SelRtVariabile> rows_var = null;
            IEnumerable<SelRtAllarme> rows_all = null;
            // Created up front so that each section can be attached as its query succeeds; the
            // validation, connection and exception branches replace it with null, so the client
            // gets only the status code.
            GetDettaglioByDispSlaveResp resp = new GetDettaglioByDispSlaveResp();
            // Stays null if validation fails, which is why finally disconnects through ?. .
            DbManagerStatoImpianto _db = null!;

            string infoMessage = "";

            try
            {
                infoMessage = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                
                _logger.Debug(nameof(PostGetDettaglioByDispSlave) + infoMessage);

                // Both identifiers are required; a missing body or either missing field answers
                // 406 with no body, before any database work.
                if (jsonReq == null || jsonReq.matricola_dispositivo == null || jsonReq.id_slave == null)
                {
                    infoMessage = string.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(GetDettaglioByDispSlaveReq), jsonReq));
                    _logger.Error(nameof(PostGetDettaglioByDispSlave) + infoMessage);
                    HttpContext.Response.StatusCode = StatusCodes.Status406NotAcceptable;
                    resp = null!;
                }
                else
                {
                    infoMessage = string.Format(" > JSON GetDettaglioByDispSlaveReq ricevuto: {0}", Utils.ObjectToJsonString(typeof(GetDettaglioByDispSlaveReq), jsonReq));
                    _logger.Info(nameof(PostGetDettaglioByDispSlave) + infoMessage);
                    // One connection per request: it is opened here and released only in finally.
                    _db = new DbManagerStatoImpianto();
                    if (_db.Connect())
                    {
                        List<RtVariabile> variabili = new List<RtVariabile>();
                        List<RtAllarme> allarmi = new List<RtAllarme>();
                        RtStatoOperativo stato = new RtStatoOperativo();

                        // The same array is passed to all three queries, so each query receives
                        // both the device serial and the slave id.
                        Parameter[] sps = {
                            new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, System.Data.ParameterDirection.Input),
                            new Parameter("param_id_slave", jsonReq.id_slave, System.Data.ParameterDirection.Input)
                        };

                        // The cast is safe because the null check above guarantees a value.
                        // Example: id_slave 0 reads the device's own state from
                        // SelDispositivoByMatricola, including stato_diagnostico; id_slave 3 reads
                        // SelRtStatoOperativoByDispSlave, whose mapping sets no stato_diagnostico,
                        // so that field keeps its default.
                        if ((int)jsonReq.id_slave == 0)
                        {
                            rows_disp = _db.SelDispositiviQuery("SelDispositivoByMatricola", sps);
                            if (rows_disp != null)
                            {
                                // An empty result is not an error; stato_operativo is simply not
                                // assigned and the status code is left untouched.
                                if (rows_disp.Any()) // se ci sono risultati => popola risposta
                                {
                                    // Only the first row is used, and any further rows for the
                                    // same serial are ignored.
                                    SelDispositivo? row = rows_disp.First();

                                    if (row != null)
                                    {
                                        infoMessage = string.Format(" > STATO OPERATIVO DISPOSITIVO: matricola_dispositivo={0}, nome={1}, stato_diagnostico={2}, macrostato={3}, stato_operativo={4}, ts_invio_stato={5}, ts_ricezione_stato={6}",
                                        row.matricola_dispositivo, row.nome, row.stato_diagnostico, row.macrostato, row.stato_operativo, row.ts_invio_stato, row.ts_ricezione_stato
                                        );
                                        _logger.Trace(nameof(PostGetDettaglioByDispSlave) + infoMessage);
                                    }

                                    stato.stato_diagnostico = row!.stato_diagnostico;
                                    stato.macrostato = row.macrostato;
                                    stato.stato_operativo = row.stato_operativo;
                                    // Timestamps are copied only when Utils.IsValidDate accepts
                                    // them; otherwise ts_invio and ts_ricezione keep the defaults
                                    // of the new RtStatoOperativo.
                                    if (Utils.IsValidDate(row.ts_invio_stato)) stato.ts_invio = row.ts_invio_stato;
                                    if (Utils.IsValidDate(row.ts_ricezione_stato)) stato.ts_ricezione = row.ts_ricezione_stato;

                                    resp.stato_operativo = stato;
                                }
                            }
                            else
                            {
                                // The status becomes 500, but processing continues: variables and
                                // alarms are still queried and resp is still returned, so a client
                                // can receive a 500 that carries partial sections.
                                _logger.Error(nameof(PostGetDettaglioByDispSlave) + " > Errore in esecuzione query stato operativo");
                                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                            }
                        }
                        else
                        {
                            // The slave rows name their timestamps ts_invio and ts_ricezione,
                            // unlike the ts_invio_stato and ts_ricezione_stato of the device row.
                            rows_stat = _db.SelStatiOperativiSlavesQuery("SelRtStatoOperativoByDispSlave", sps);
                            if (rows_stat != null)
                            {
                                if (rows_stat.Any()) // se ci sono risultati => popola risposta
                                {
                                    SelStatoOperativoSlave row = rows_stat.First();

                                    if (row != null)
                                    {
                                        infoMessage = string.Format(" > STATO OPERATIVO SLAVE: matricola_dispositivo={0}, id_slave={1}, macrostato={2}, stato_operativo={3}, ts_invio_stato={4}, ts_ricezione_stato={5}",
                                        row.matricola_dispositivo, row.id_slave, row.macrostato, row.stato_operativo, row.ts_invio, row.ts_ricezione
                                        );
                                        _logger.Trace(nameof(PostGetDettaglioByDispSlave) + infoMessage);
                                    }

                                    stato.macrostato = row!.macrostato;
                                    stato.stato_operativo = row.stato_operativo;
                                    if (Utils.IsValidDate(row.ts_invio)) stato.ts_invio = row.ts_invio;
                                    if (Utils.IsValidDate(row.ts_ricezione)) stato.ts_ricezione = row.ts_ricezione;

                                    resp.stato_operativo = stato;
                                }
                            }
                            else
                            {
                                _logger.Error(nameof(PostGetDettaglioByDispSlave) + " > Errore in esecuzione query stato operativo");
                                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                            }
                        }

                        // Runs whichever state branch was taken and whether or not it failed.
                        rows_var = _db.SelRtVariabiliQuery("SelRtVariabiliByDispSlave", sps);
                        if (rows_var != null)
                        {
                            if (rows_var.Any()) // se ci sono risultati => popola risposta
                            {
                                // Each row becomes one RtVariabile, in the order the query returns
                                // them, with the same date check on both timestamps.
                                foreach (SelRtVariabile row in rows_var)
                                {
                                    infoMessage = string.Format(" > VARIABILE RICEVUTA: matricola_dispositivo={0}, id_slave={1}, id_variabile={2}, valore_variabile={3}, ts_invio={4}, ts_ricezione={5}",
                                        row.matricola_dispositivo, row.id_slave, row.id_variabile, row.valore_variabile, row.ts_invio, row.ts_ricezione
                                    );
                                    _logger.Trace(nameof(PostGetDettaglioByDispSlave) + infoMessage);

                                    RtVariabile variabile = new RtVariabile();

                                    variabile.id_variabile = row.id_variabile;
                                    variabile.valore_variabile = row.valore_variabile;
                                    if (Utils.IsValidDate(row.ts_invio)) variabile.ts_invio = row.ts_invio;
                                    if (Utils.IsValidDate(row.ts_ricezione)) variabile.ts_ricezione = row.ts_ricezione;

                                    variabili.Add(variabile);
                                }
                                // Assigned only when at least one row exists, so with no variables
                                // resp.variabili is left as the response type initialises it
                                // rather than set to an empty array.
                                resp.variabili = variabili.ToArray();
                            }
                        }
                        else
                        {
                            _logger.Error(nameof(PostGetDettaglioByDispSlave) + " > Errore in esecuzione query variabili");
                            // As with the state query, the failure flags 500 without clearing
                            // resp, and the alarm query still runs.
                            HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        }

                        // Only the alarm id and its onset timestamps are mapped into each
                        // RtAllarme.
                        rows_all = _db.SelRtAllarmiQuery("SelRtAllarmiByDispSlave", sps);
                        if (rows_all != null)
                        {
                            if (rows_all.Any()) // se ci sono risultati => popola risposta
                            {
                                foreach (SelRtAllarme row in rows_all)
                                {
                                    infoMessage = string.Format(" > ALLARME ATTIVO: matricola_dispositivo={0}, id_slave={1}, id_allarme={2}, ts_invio_insorgenza={3}, ts_ricezione_insorgenza={4}",
                                        row.matricola_dispositivo, row.id_slave, row.id_allarme, row.ts_invio_insorgenza, row.ts_ricezione_insorgenza
                                    );
                                    _logger.Trace(nameof(PostGetDettaglioByDispSlave) + infoMessage);

                                    RtAllarme allarme = new RtAllarme();

                                    allarme.id_allarme = row.id_allarme;
                                    if (Utils.IsValidDate(row.ts_invio_insorgenza)) allarme.ts_invio_insorgenza = row.ts_invio_insorgenza;
                                    if (Utils.IsValidDate(row.ts_ricezione_insorgenza)) allarme.ts_ricezione_insorgenza = row.ts_ricezione_insorgenza;

                                    allarmi.Add(allarme);
                                }
                                // Like the variables, this is set only for a non-empty result.
                                resp.allarmi = allarmi.ToArray();
                            }
                        }
                        else
                        {
                            _logger.Error(nameof(PostGetDettaglioByDispSlave) + " > Errore in esecuzione query allarmi");
                            HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        }
                    }
                    else
                    {
                        // A failed connection drops the body: resp becomes null alongside the 500,
                        // and none of the three queries runs.
                        _logger.Error(nameof(PostGetDettaglioByDispSlave) + " > Connessione a DB fallita");
                        HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        resp = null!;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, even one thrown after some sections were filled, discards the
                // partial response and answers 500 with no body.
                _logger.Error(nameof(PostGetDettaglioByDispSlave) + " > ECCEZIONE: " + e.ToString());
                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                resp = null!;
            }
            finally
            {
                // Runs on every path; the null-conditional covers the validation branch, where _db
                // was never created.
                _db?.Disconnect();
            }

            return resp;
        }
    }
}
