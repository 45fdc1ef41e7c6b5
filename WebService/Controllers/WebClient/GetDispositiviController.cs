/*
 * Serves a POST endpoint with no request body that lists every device returned by the
 * SelDispositivi query. Each row is logged at trace level and copied field by field into a
 * Dispositivo, with timestamps copied only when they pass the date check. An empty result still
 * gives an empty array, while a failed connection, a failed query or an exception gives a 500 with
 * a null body. The database connection is opened for each request and closed in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetDispositivi;
using WebService.Utilities;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// The action's template starts with "/", so the route is /api/web/GetDispositivi regardless of
    /// this prefix.
    /// </summary>
    [Route("/api/web/")]
    public class GetDispositiviController : Controller
    {
        /// <summary>
        /// Shared by all instances of this controller because it is static.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetDispositiviControllerLogger");

        public GetDispositiviController() //costruttore
        {
            string tag = "GetDispositiviController";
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
        public GetDispositiviResp PostGetDispositivi()
        {
            // Stays null if the query method reports failure, which is checked separately from an
            // empty result.
            IEnumerable<SelDispositivo> rows = null;
            GetDispositiviResp resp = new GetDispositiviResp();
            // Null until the connection object is created; finally relies on ?. for the case where
            // construction throws.
            DbManagerStatoImpianto _db = null!;

            string infoMessage = "";

            try
            {
                infoMessage = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);              

                _logger.Debug(nameof(PostGetDispositivi) + infoMessage);

                _db = new DbManagerStatoImpianto();
                if (_db.Connect())
                {
                    // No parameters are passed, so the query takes no filter and returns all
                    // devices.
                    rows = _db.SelDispositiviQuery("SelDispositivi", null);

                    // Created before the null check so that a query with zero rows still yields a
                    // non-null, empty array.
                    List<Dispositivo> dispositivi = new List<Dispositivo>();

                    // A null row set means the query failed, as opposed to having found nothing.
                    if (rows != null)
                    {
                        if (rows.Any()) // se ci sono risultati => popola risposta
                        {
                            foreach (SelDispositivo row in rows)
                            {
                                // One trace line per device with every column, so log volume grows
                                // with the number of devices.
                                infoMessage = string.Format(" > DISPOSITIVO: matricola_dispositivo={0}, nome={1}, tipo_dispositivo={2}, id_macchina={3}, ts_prima_connessione={4}, ts_ultimo_aggiornamento={5}, stato_diagnostico={6}, macrostato={7}, stato_operativo={8}, ts_invio_stato={9}, ts_ricezione_stato={10}, flag_disconnesso={11}, flag_disabilitato={12}, flag_dismesso={13}",
                                    row.matricola_dispositivo, row.nome, row.tipo_dispositivo, row.id_macchina, row.ts_prima_connessione, row.ts_ultimo_aggiornamento, row.stato_diagnostico, row.macrostato, row.stato_operativo, row.ts_invio_stato, row.ts_ricezione_stato, row.flag_disconnesso, row.flag_disabilitato, row.flag_dismesso
                                );
                                _logger.Trace(nameof(PostGetDispositivi) + infoMessage);

                                Dispositivo dispositivo = new Dispositivo();

                                dispositivo.matricola_dispositivo = row.matricola_dispositivo;
                                dispositivo.nome = row.nome;
                                dispositivo.tipo_dispositivo = row.tipo_dispositivo;
                                dispositivo.id_macchina = row.id_macchina;
                                // Each timestamp is copied only if Utils.IsValidDate accepts it;
                                // otherwise the Dispositivo keeps its default for that field.
                                if (Utils.IsValidDate(row.ts_prima_connessione)) dispositivo.ts_prima_connessione = row.ts_prima_connessione;
                                if (Utils.IsValidDate(row.ts_ultimo_aggiornamento)) dispositivo.ts_ultimo_aggiornamento = row.ts_ultimo_aggiornamento;
                                dispositivo.stato_diagnostico = row.stato_diagnostico;
                                dispositivo.macrostato = row.macrostato;
                                dispositivo.stato_operativo = row.stato_operativo;
                                if (Utils.IsValidDate(row.ts_invio_stato)) dispositivo.ts_invio_stato = row.ts_invio_stato;
                                if (Utils.IsValidDate(row.ts_ricezione_stato)) dispositivo.ts_ricezione_stato = row.ts_ricezione_stato;
                                // The three flags are passed through unchanged and nothing is
                                // filtered on them, so disconnected, disabled and decommissioned
                                // devices are all returned.
                                dispositivo.flag_disconnesso = row.flag_disconnesso;
                                dispositivo.flag_disabilitato = row.flag_disabilitato;
                                dispositivo.flag_dismesso = row.flag_dismesso;

                                dispositivi.Add(dispositivo);
                            }
                        }

                        // Reached for both empty and non-empty results; with zero rows the client
                        // gets dispositivi as an empty array.
                        resp.dispositivi = dispositivi.ToArray();
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetDispositivi) + " > Errore in esecuzione query");
                        HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        // The body is dropped so that only the 500 reaches the client.
                        resp = null!;
                    }
                }
                else
                {
                    _logger.Error(nameof(PostGetDispositivi) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    resp = null!;
                }
            }
            catch (Exception e)
            {
                // Any exception during connection, query or mapping also ends in a 500 with no
                // body.
                _logger.Error(nameof(PostGetDispositivi) + " > ECCEZIONE: " + e.ToString());
                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                resp = null!;
            }
            finally
            {
                // Closes the connection on every path; _db is null only if its construction
                // failed.
                _db?.Disconnect();
            }

            return resp;
        }
    }
}
