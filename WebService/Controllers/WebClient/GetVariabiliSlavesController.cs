/*
 * Reads the received values of selected variables for several slaves of one device and returns
 * them grouped by slave. The request carries a device serial and a list of slaves, each listing
 * the variable ids it wants. For each slave, in request order, the SelRtVariabiliByDispSlave
 * stored procedure runs over one shared connection, and its rows are filtered down to the
 * requested ids. Each requested slave becomes one RtVariabiliSlave entry, whose variables keep the
 * row order of the procedure. A bad body gives 406; a failed connection, a failed query for any
 * slave, or an exception gives 500 with a null result, and the connection is closed in the finally
 * block.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using WebService.Models.WebClient;
using FenriRio.Core.Logging;
using WebService.Models.WebClient.GetVariabiliSlaves;
using WebService.Utilities;
using Microsoft.AspNetCore.Http.Features;
using WebService.DbManagement;
using FenriRio.DataAccess;
using System.Linq;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetDettaglioByDispSlave;
using System.Collections.Generic;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetVariabiliSlavesController : Controller
    {
        #region Variabili di classe
        /// <summary>
        /// Static, so one logger serves every request handled by this controller, although a new
        /// controller instance is built each time.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetVariabiliSlavesControllerLogger");
        #endregion Variabili di classe

        #region Proprietà di classe

        #endregion Proprietà di classe

        /// <summary>
        /// Questo e' il costruttore di default 
        /// </summary>
        public GetVariabiliSlavesController()
        {
            string debugName = nameof(GetVariabiliSlavesController);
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

        // 1. Richiesta variabile per uno slave
        // $ curl -d "@jsonReq_1.txt" -X POST http://localhost:8090/api/web/GetVariabiliSlaves
        // jsonReq_1.txt : {
        //                      "matricola_dispositivo":"CAMO006",
        //                      "slaves":[
        //                                   {"id_slave":2,"id_variabili":[3104]}
        //                                ]
        //                  }

        // 2. Richiesta variabili per piu' slaves
        // $ curl -d "@jsonReq_2.txt" -X POST http://localhost:8090/api/web/GetVariabiliSlaves
        // jsonReq_2.txt :  {
        //                      "matricola_dispositivo":"CAMO006",
        //                      "slaves":[
        //                          {"id_slave":1,"id_variabili":[1107,1109]},
        //                          {"id_slave":2,"id_variabili":[2999,2001]},
        //                          {"id_slave":5,"id_variabili":[999,2001,2003,3004]},
        //                          {"id_slave":3,"id_variabili":[3104]}
        //                                      ]
        //                  }
        // Esempio di risposta: {"slaves":[{"id_slave":1,
        //                                  "variabili":[
        //                                              {"id_variabile":1107,"ts_ricezione":"2020-01-29T12:13:49","ts_invio":"2020-01-31T07:04:01","valore_variabile":"1"},
        //                                              {"id_variabile":1109,"ts_ricezione":"2020-01-29T12:13:49","ts_invio":"2020-02-01T18:41:26","valore_variabile":"11"}
        //                                              ]
        //                                 },
        //                                 {"id_slave":2,
        //                                  "variabili":[
        //                                              {"id_variabile":3104,"ts_ricezione":"2020-01-29T12:54:24","ts_invio":"2020-01-31T07:04:01","valore_variabile":"1"}
        //                                              ]
        //                                 }
        //                                ]
        //                  }

        /// <summary>
        /// Gestione richiesta HTTP POST 
        /// </summary>
        /// <param name="jsonReq"></param>
        /// <returns></returns>
        [HttpPost("/api/web/[controller]")]
        public WebService.Models.WebClient.GetVariabiliSlaves.GetVariabiliSlavesResp PostGetVariabiliSlaves([FromBody]WebService.Models.WebClient.GetVariabiliSlaves.GetVariabiliSlavesReq jsonReq)
        {
            // Reused across slaves: each pass of the loop overwrites it with that slave's result,
            // and a null result aborts the whole request.
            IEnumerable<SelRtVariabile> selRtVariabileResult = null;
            // Returned only when the query succeeded for every slave; partial results are never
            // sent.
            GetVariabiliSlavesResp slavesResp = new GetVariabiliSlavesResp();
            // Kept outside the try so the finally block can disconnect it; it is still null on the
            // 406 path.
            DbManagerStatoImpianto lDbInterface = null;
            string debugMessage = "";

            try
            {
                // Salva in log l'indirizzo IP remoto che ha effettuato la richiesta HTTP
                debugMessage = $" > Ricevuta richiesta da IP {(HttpContext.Features.Get<IHttpConnectionFeature>())?.RemoteIpAddress}";
                _logger.Debug(nameof(PostGetVariabiliSlaves) + debugMessage);

                // Controlla se la richiesta ha un JSON valido, altrimenti restituisce errore
                if (jsonReq == null || jsonReq.matricola_dispositivo == null || jsonReq.slaves == null)
                {
                    // Only the device serial and the slaves list are checked, so an empty slaves
                    // list passes and yields an empty slaves array without running any query.
                    debugMessage = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(GetVariabiliSlavesReq), jsonReq)}";
                    _logger.Error(nameof(PostGetVariabiliSlaves) + debugMessage);
                    HttpContext.Response.StatusCode = 406;
                    return null;
                }
                // Altrimenti salva in log le informazioni ricevute
                else
                {
                    debugMessage = $" > JSON GetVariabiliSlavesReq ricevuto: {Utils.ObjectToJsonString(typeof(GetVariabiliSlavesReq), jsonReq)}";
                    _logger.Info(nameof(PostGetVariabiliSlaves) + debugMessage);
                }

                // Crea l'oggetto di accesso al DB
                lDbInterface = new DbManagerStatoImpianto();

                // Se riesce a connettersi al database
                if (lDbInterface.Connect() == true)
                {
                    // One entry is added for each requested slave, in request order, so a slave id
                    // listed twice is queried and returned twice.
                    List<RtVariabiliSlave> slaves = new List<RtVariabiliSlave>();

                    foreach (VariabiliSlave slave in jsonReq.slaves)
                    {
                        // id_slave is echoed from the request, so the entry exists even when the
                        // procedure returns nothing for that slave.
                        RtVariabiliSlave rtSlave = new RtVariabiliSlave();
                        rtSlave.id_slave = slave.id_slave;

                        // The parameters are built for each slave and pair the same device serial
                        // with that slave's id, so the procedure returns all of the slave's
                        // variables and the selection happens in the loop below.
                        List<RtVariabile> rtVars = new List<RtVariabile>();

                        // Inizializzazione parametri da passare alla stored procedure
                        Parameter[] parameters =
                         {
                            new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, System.Data.ParameterDirection.Input),
                            new Parameter("param_id_slave", slave.id_slave, System.Data.ParameterDirection.Input)
                        };

                        // Esecuzione stored procedure SelRtVariabiliByDispSlave
                        selRtVariabileResult = lDbInterface.SelRtVariabiliQuery("SelRtVariabiliByDispSlave", parameters);

                        // Se la query e' andata a buon fine
                        if (selRtVariabileResult != null)
                        {
                            // Se la stored procedure ha restituito almeno un elemento
                            if (selRtVariabileResult.Any())
                            {
                                // Preleva e mostra il risultato della stored procedure
                                foreach (SelRtVariabile variabile in selRtVariabileResult)
                                {
                                    // Filtra le variabili dello slave richieste
                                    if (slave.id_variabili.Contains(variabile.id_variabile))
                                    {
                                        // Rows reaching this point passed the check against
                                        // slave.id_variabili. For example, rows for 2001, 999 and
                                        // 3004 with a request of [999,2001] keep 2001 then 999, in
                                        // row order. Requested ids with no row are simply absent,
                                        // and repeating an id in the request does not repeat it in
                                        // the output. If a slave has no id_variabili list, the
                                        // check throws once a row comes back and the request ends
                                        // in the catch block.
                                        debugMessage = $" > VARIABILE RICEVUTA: matricola_dispositivo={variabile.matricola_dispositivo}, id_slave={variabile.id_slave}, " +
                                            $"id_variabile={variabile.id_variabile}, valore_variabile={variabile.valore_variabile}, ts_invio={variabile.ts_invio}, ts_ricezione={variabile.ts_ricezione}";
                                        _logger.Trace(nameof(PostGetVariabiliSlaves) + debugMessage);

                                        RtVariabile rtVar = new RtVariabile();

                                        rtVar.id_variabile = variabile.id_variabile;
                                        rtVar.valore_variabile = variabile.valore_variabile;
                                        // Timestamps that Utils.IsValidDate rejects are left unset
                                        // on the variable instead of dropping the variable.
                                        if (Utils.IsValidDate(variabile.ts_invio))
                                            rtVar.ts_invio = variabile.ts_invio;
                                        if (Utils.IsValidDate(variabile.ts_ricezione))
                                            rtVar.ts_ricezione = variabile.ts_ricezione;

                                        rtVars.Add(rtVar);
                                    }
                                }

                                // Assigned only when the procedure returned rows: with no rows,
                                // variabili is left unassigned, while rows that match none of the
                                // requested ids give an empty array.
                                rtSlave.variabili = rtVars.ToArray();
                            }
                        }
                        else
                        {
                            // One failed query discards the slaves already collected, and the
                            // response is null with 500.
                            _logger.Error(nameof(PostGetVariabiliSlaves) + " > Errore in esecuzione query variabili");
                            HttpContext.Response.StatusCode = 500;
                            return null;
                        }

                        // Added whether or not the slave had rows, so a successful response has
                        // exactly one entry for each requested slave.
                        slaves.Add(rtSlave);
                    }

                    slavesResp.slaves = slaves.ToArray();
                }
                // Se non riesce a connettersi al database
                else
                {
                    // A failed Connect gives 500 with a null result, and Disconnect still runs in
                    // finally because the DB object was created.
                    _logger.Error(nameof(PostGetVariabiliSlaves) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example from a null entry in slaves or a missing id_variabili
                // list, ends here with 500 and a null result.
                _logger.Error(nameof(PostGetVariabiliSlaves) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                return null;
            }
            finally
            {
                // Se esiste l'oggetto di interfacciamento al DB, chiude la connessione
                if (lDbInterface != null)
                    lDbInterface.Disconnect();
            }

            return slavesResp;


        }

    }
}
