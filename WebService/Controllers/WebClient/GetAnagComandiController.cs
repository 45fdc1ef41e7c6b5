/*
 * Handles a POST that lists the commands available for one device type. The request's
 * id_tipo_dispositivo is the only parameter of the SelAnagComandiByTipoDispositivo stored
 * procedure, which runs without a transaction on a per-request DbManagerSetup. Each returned row
 * is logged and copied into a Comando, and the list becomes the response's comandi array. A
 * missing body or device type gives 406. A failed connection, a null query result or an exception
 * gives 500. Each of these returns a null body, while a query with no matching rows is still a
 * success with an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.GetAnagComandi;
using WebService.Utilities;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Controller per la funzionalità GetAnagComandi.
    /// </summary>
    [Route("/api/web/")]
    public class GetAnagComandiController : Controller
    {
        private static NLogLogger _logger = new NLogLogger("WebGetAnagComandiControllerLogger");

        /// <summary>
        /// Costruttore.
        /// </summary>
        public GetAnagComandiController()
        {
            // Logging
            string strMsg = "GetAnagComandiController";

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
        /// Ricerca dei comandi possibili su un particolare tipo di dispositivo o slave.
        /// </summary>       
        /// <param name="jsonReq">Oggetto JSON in input.</param>
        /// <returns>Oggetto JSON di risposta.</returns>
        [HttpPost("/api/web/[controller]")]
        public GetAnagComandiResp PostGetAnagComandi([FromBody]GetAnagComandiReq jsonReq)
        {
            // Stored Procedure
            IEnumerable<SelAnagComando> selAnagComandiRes = null;

            // Output
            GetAnagComandiResp jsonResp = new GetAnagComandiResp();
            // Created only after validation passes, so on the 406 path it stays null and the
            // finally block does nothing.
            DbManagerSetup dbManagerS = null;
            string strOut = "";

            try
            {
                // Logging su IP
                strOut = String.Format(" > Ricevuta richiesta da IP {0}",
                                       this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostGetAnagComandi" + strOut);

                // Controllo parametri in input
                if (jsonReq == null || jsonReq.id_tipo_dispositivo == null)
                {
                    // Errore lettura parametri di input
                    strOut = String.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(GetAnagComandiReq), jsonReq));
                    // id_tipo_dispositivo is rejected only when null; any non-null value goes to
                    // the query unchanged.
                    _logger.Error("PostGetAnagComandi" + strOut);

                    // Preparo JSON di risposta
                    base.HttpContext.Response.StatusCode = 406;
                    // Replaces the preallocated response so the rejected request gets a null body
                    // with 406.
                    jsonResp = null;
                }
                else
                {
                    // Lettura OK
                    strOut = String.Format(" > JSON GetAnagComandiReq ricevuto: {0}", Utils.ObjectToJsonString(typeof(GetAnagComandiReq), jsonReq));
                    _logger.Info("PostGetAnagComandi" + strOut);

                    // Connessione a DB
                    dbManagerS = new DbManagerSetup();
                    if (dbManagerS.Connect())
                    {
                        // Eseguo stored procedure
                        Parameter[] inputPars = new Parameter[1];
                        // This is the only input parameter, and the value is passed as received,
                        // with no parsing, unlike the slave id in the setup-parameter clean.
                        inputPars[0] = new Parameter("param_id_tipo_dispositivo", jsonReq.id_tipo_dispositivo, System.Data.ParameterDirection.Input);                      
                        selAnagComandiRes = dbManagerS.SelAnagComandiQuery("SelAnagComandiByTipoDispositivo", inputPars);

                        // Analisi output
                        List<Comando> comandi = new List<Comando>();
                        // A null result marks a failed query; a non-null result with no rows is an
                        // empty but successful answer.
                        if (selAnagComandiRes != null)
                        {
                            // Controllo se vi sono risultati nel SELECT
                            if (selAnagComandiRes.Any())
                            {
                                // Trovati risultati: estraggo dati di ogni comando
                                foreach (SelAnagComando selAnagComandiEl in selAnagComandiRes)
                                {
                                    // Log
                                    strOut = String.Format(" > COMANDO: id_tipo_dispositivo={0}, id_comando={1}, descrizione={2}, help={3}, flag_in_manuale={4}, id_tipo_slave={5}, id_variabile={6}",
                                                           selAnagComandiEl.id_tipo_dispositivo, selAnagComandiEl.id_comando, selAnagComandiEl.descrizione, selAnagComandiEl.help, 
                                                           selAnagComandiEl.flag_in_manuale, selAnagComandiEl.id_tipo_slave, selAnagComandiEl.id_variabile);
                                    // The log line includes id_tipo_dispositivo for each row, but
                                    // the Comando built below is not given it; each response item
                                    // carries only the six fields copied here.
                                    _logger.Trace("PostGetAnagComandi" + strOut);

                                    // Popolo un singolo Comando in output
                                    Comando comando = new Comando();
                                    // Example: two rows for the requested type give a comandi
                                    // array of two entries in enumeration order, each holding the
                                    // row's command id, description, help text, manual flag, slave
                                    // type and variable id.
                                    comando.id_comando = selAnagComandiEl.id_comando;
                                    comando.descrizione = selAnagComandiEl.descrizione;
                                    comando.help = selAnagComandiEl.help;
                                    comando.flag_in_manuale = selAnagComandiEl.flag_in_manuale;
                                    comando.id_tipo_slave = selAnagComandiEl.id_tipo_slave;
                                    comando.id_variabile = selAnagComandiEl.id_variabile;
                                    comandi.Add(comando);
                                }
                            }
                            else
                            {
                                // Non ho trovato comandi nell'anagrafica
                                strOut = String.Format(" > Nessun COMANDO trovata in anagrafica");
                                // Only a warning; the code goes on to assign an empty comandi
                                // array and leaves the status unchanged.
                                _logger.Warn("PostGetAnagComandi" + strOut);
                            }

                            // Preparo risposta positiva
                            jsonResp.comandi = comandi.ToArray();
                        }
                        else
                        {
                            // Preparo JSON di risposta come errore query
                            _logger.Error("PostGetAnagComandi > Errore in esecuzione query");
                            base.HttpContext.Response.StatusCode = 500;
                            // Drops the preallocated response so the client receives a null body
                            // together with 500.
                            jsonResp = null;
                        }
                    }
                    else
                    {
                        // Connessione fallita
                        _logger.Error("PostGetAnagComandi > Connessione a DB fallita");
                        base.HttpContext.Response.StatusCode = 500;
                        // A connection failure is reported the same way as a query failure: 500
                        // and a null body.
                        jsonResp = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("PostGetAnagComandi > ECCEZIONE: " + ex);
                // Eccezione
                base.HttpContext.Response.StatusCode = 500;
                // Exceptions from logging, connection, query or row mapping all end here with 500
                // and a null body; the finally block still disconnects any manager that was
                // created.
                jsonResp = null;
            }
            finally
            {
                // Disconnessione da DB                
                if (dbManagerS != null)
                    dbManagerS.Disconnect();
            }

            // Null whenever a status of 406 or 500 has been set, otherwise the filled response.
            return jsonResp;
        }

    }
}
