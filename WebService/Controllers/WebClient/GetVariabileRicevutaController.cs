/*
 * Returns the received value and timestamps of one variable for one slave of one device, read from
 * the plant-state database by the SelRtVariabileRicevuta stored procedure. The request must name
 * the device serial, the slave id and the variable id, otherwise the call ends with 406 before any
 * database work. After connecting through DbManagerStatoImpianto, the three values are passed as
 * input parameters and only the first returned row is copied into the response. A failed
 * connection or an exception gives 500 with a null result, and once the DB object exists it is
 * closed in the finally block.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core.Logging;
using WebService.Models.WebClient.GetVariabileRicevuta;
using WebService.Utilities;
using Microsoft.AspNetCore.Http.Features;
using WebService.DbManagement;
using System.Collections.Generic;
using FenriRio.DataAccess;
using WebService.DbManagement.SelectResults;
using System.Linq;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetVariabileRicevutaController : Controller
    {
        #region Variabili di classe
        /// <summary>
        /// Static, so one logger serves every request handled by this controller, although a new
        /// controller instance is built each time.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetVariabileRicevutaControllerLogger");
        #endregion Variabili di classe

        #region Proprietà di classe

        #endregion Proprietà di classe

        /// <summary>
        /// Questo e' il costruttore di default 
        /// </summary>
        public GetVariabileRicevutaController()
        {
            string debugName = nameof(GetVariabileRicevutaController);
            // Only the trace call is guarded; a logging failure is reported through the same
            // logger instead of stopping construction.
            try
            {
                _logger.Trace(debugName + " > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error(debugName + " > ECCEZIONE: " + ex);
            }
        }

        // Gestione richiesta HTTP POST : 
        // Esempio di richiesta ($ curl -d "@jsonReq.txt" -X POST http://localhost:8090/api/web/GetVariabileRicevuta):
                                      /* {
                                            "matricola_dispositivo":"CAMO999",
                                            "id_slave":5,
                                            "id_variabile":108
                                         } */

        /// <summary>
        /// Gestione richiesta HTTP POST 
        /// </summary>
        /// <param name="jsonReq"></param>
        /// <returns></returns>
        [HttpPost("/api/web/[controller]")]
        public WebService.Models.WebClient.GetVariabileRicevuta.GetVariabileRicevutaResp PostGetVariabileRicevuta([FromBody]WebService.Models.WebClient.GetVariabileRicevuta.GetVariabileRicevutaReq jsonReq)
        {
            // Null until the procedure runs; after the call, null marks a failed query and an
            // empty sequence marks no matching variable.
            IEnumerable<SelRtVariabile> selRtVariabileResult = null;
            // Returned with its fields at their defaults when no row matches, so an empty response
            // with the normal status means no matching variable.
            GetVariabileRicevutaResp utentiResp = new GetVariabileRicevutaResp();
            // Kept outside the try so the finally block can disconnect it; it is still null on the
            // 406 path.
            DbManagerStatoImpianto lDbInterface = null;
            string debugMessage = "";

            try
            {
                // Salva in log l'indirizzo IP remoto che ha effettuato la richiesta HTTP
                debugMessage = $" > Ricevuta richiesta da IP {(HttpContext.Features.Get<IHttpConnectionFeature>())?.RemoteIpAddress}";
                _logger.Debug(nameof(PostGetVariabileRicevuta) + debugMessage);

                // Controlla se la richiesta ha un JSON valido, altrimenti restituisce errore
                if (jsonReq == null || jsonReq.matricola_dispositivo == null || jsonReq.id_slave == null || jsonReq.id_variabile == null)
                {
                    // All three identifiers are required: a missing body or any one missing field
                    // is logged as serialized JSON and rejected with 406.
                    debugMessage = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(GetVariabileRicevutaReq), jsonReq)}";
                    _logger.Error(nameof(PostGetVariabileRicevuta) + debugMessage);
                    HttpContext.Response.StatusCode = 406;
                    return null;
                }
                // Altrimenti salva in log le informazioni ricevute
                else
                {
                    debugMessage = $" > JSON GetVariabileRicevutaReq ricevuto: {Utils.ObjectToJsonString(typeof(GetVariabileRicevutaReq), jsonReq)}";
                    _logger.Info(nameof(PostGetVariabileRicevuta) + debugMessage);
                }

                // Crea l'oggetto di accesso al DB
                lDbInterface = new DbManagerStatoImpianto();

                // Se riesce a connettersi al database
                if (lDbInterface.Connect() == true)
                {
                    // Inizializzazione parametri da passare alla stored procedure
                    Parameter[] parameters =
                     {
                        new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, System.Data.ParameterDirection.Input),
                        new Parameter("param_id_slave", jsonReq.id_slave, System.Data.ParameterDirection.Input),
                        new Parameter("param_id_variabile", jsonReq.id_variabile, System.Data.ParameterDirection.Input)
                    };

                    // Esecuzione query SelRtVariabileRicevuta
                    selRtVariabileResult = lDbInterface.SelRtVariabiliQuery("SelRtVariabileRicevuta", parameters);

                    // Se la query e' andata a buon fine
                    if (selRtVariabileResult != null)
                    {
                        // Se la stored procedure ha restituito alcuni elementi
                        if (selRtVariabileResult.Any())
                        {
                            // Preleva e mostra il risultato della stored procedure
                            SelRtVariabile variabile = selRtVariabileResult.First();
                            // Only the first row is used; any further rows the procedure returns
                            // are ignored.
                            debugMessage = $" > VARIABILE RICEVUTA: matricola_dispositivo={variabile.matricola_dispositivo}, id_slave={variabile.id_slave}, " +
                                $"id_variabile={variabile.id_variabile}, valore_variabile={variabile.valore_variabile}, ts_invio={variabile.ts_invio}, ts_ricezione={variabile.ts_ricezione}";
                            _logger.Trace(nameof(PostGetVariabileRicevuta) + debugMessage);

                            // id_variabile is taken from the row rather than the request, so it
                            // echoes what the database stored.
                            utentiResp.id_variabile = variabile.id_variabile;
                            utentiResp.valore_variabile = variabile.valore_variabile;
                            // A timestamp that Utils.IsValidDate rejects is not an error: that
                            // response field is left unset, and the same holds for the receive
                            // timestamp below.
                            if (Utils.IsValidDate(variabile.ts_invio))
                                utentiResp.ts_invio = variabile.ts_invio;
                            if (Utils.IsValidDate(variabile.ts_ricezione))
                                utentiResp.ts_ricezione = variabile.ts_ricezione;
                        }
                        else
                        {
                            // No matching row leaves the response with default fields and the
                            // default status; only a warning is logged.
                            debugMessage = $" > Non trovata variabile ricevuta corrispondente a dispositivo, slave e variabile indicati";
                            _logger.Warn(nameof(PostGetVariabileRicevuta) + debugMessage);
                        }
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetVariabileRicevuta) + " > Errore in esecuzione query login utente");
                        HttpContext.Response.StatusCode = 500;
                    }
                }
                // Se non riesce a connettersi al database
                else
                {
                    // A failed Connect gives 500 with a null result, and Disconnect still runs in
                    // finally because the DB object was created.
                    _logger.Error(nameof(PostGetVariabileRicevuta) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception in logging, serialization or the query ends here with 500 and a
                // null result.
                _logger.Error(nameof(PostGetVariabileRicevuta) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                return null;
            }
            finally
            {
                // Se esiste l'oggetto di interfacciamento al DB, chiude la connessione
                if (lDbInterface != null)
                    lDbInterface.Disconnect();
            }

            return utentiResp;


        }

    }
}
