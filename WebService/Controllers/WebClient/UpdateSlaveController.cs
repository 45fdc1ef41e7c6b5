/*
 * Handles a web client's POST that renames one slave entry, identified by the pair of device
 * serial and slave id. The action checks the request, opens a DbManagerStatoImpianto and runs one
 * UPDATE in a transaction. It commits only when at least one row changed and otherwise rolls back.
 * It returns no body, so the outcome reaches the client only as the HTTP status: 200 by default,
 * 406 for a bad request, or 500 for zero rows, a failed query, a failed connection or an
 * exception.
 */
using Microsoft.AspNetCore.Mvc;

using System;
using System.Net;
using System.Data;

using FenriRio.DataAccess;
using FenriRio.Core.Logging;

using Newtonsoft.Json;

using WebService.Models.WebClient.UpdateSlave;
using WebService.DbManagement;
using WebService.Utilities;


namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class UpdateSlaveController : Controller
    {
        /// <summary>
        /// A single static logger instance is used by every request.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebUpdateSlaveControllerLogger");


        public UpdateSlaveController()
        {
            string methodName = "UpdateSlaveController";

            try
            {
                _logger.Trace(methodName + " > Costruttore");
            }
            catch (Exception e)
            { 
                _logger.Error(methodName + " > ECCEZIONE: " + e);
            }
        }


        /// <summary>
        /// The absolute template gives POST /api/web/UpdateSlave regardless of the class-level
        /// route.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public void PostUpdateSlave([FromBody]UpdateSlaveReq jsonReq)
        {
            DbManagerStatoImpianto dbMgrStatoImpianto = null;
            
            string logMsg = "";
            long dbMgrRetCode = Utils.RES_QUERY_ERROR;
            
            try
            {
                logMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostUpdateSlave" + logMsg);

                // The serial, slave id and new name are all required; id_slave is nullable, so a
                // missing value fails HasValue, while empty strings pass.
                if (
                    (jsonReq == null) ||
                    (jsonReq.matricola_dispositivo == null) || (!jsonReq.id_slave.HasValue) ||
                    (jsonReq.nome == null) 
                )
                {
                    logMsg = String.Format(" > Errore in JSON ricevuto: {0}", WebService.Utilities.Utils.ObjectToJsonString(typeof(UpdateSlaveReq), jsonReq));
                    _logger.Error("PostUpdateSlave" + logMsg);
                    HttpContext.Response.StatusCode = (int)HttpStatusCode.NotAcceptable; // 406
                }
                else
                { 
                    logMsg = String.Format(" > JSON LoginReq ricevuto: {0}", WebService.Utilities.Utils.ObjectToJsonString(typeof(UpdateSlaveReq), jsonReq));
                    _logger.Info("PostUpdateSlave" + logMsg);
                    
                    // Created only for valid requests; the null checks in catch and finally rely
                    // on this.
                    dbMgrStatoImpianto = new DbManagerStatoImpianto();
                
                    if (dbMgrStatoImpianto.Connect())
                    {
                        // UPDATE record di slave
                        dbMgrStatoImpianto.BeginTransaction();

                        // Serial and slave id together select the row; nome is the only value
                        // written.
                        Parameter[] parametersUpdt = new Parameter[] {
                            new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, ParameterDirection.Input),
                            new Parameter("param_id_slave", jsonReq.id_slave, ParameterDirection.Input),
                            new Parameter("param_nome", jsonReq.nome, ParameterDirection.Input)
                        };
                            
                        // Read as an affected-row count: above zero means updated, zero means no
                        // row with that pair, and negative means the query failed.
                        dbMgrRetCode = dbMgrStatoImpianto.UpdateQuery("UpdtSlave", parametersUpdt);
                            
                        if (dbMgrRetCode > 0)
                        {
                            logMsg = String.Format(" > UPDATE record di dispositivo matricola {0} e slave {1} OK", jsonReq.matricola_dispositivo, jsonReq.id_slave);
                            _logger.Info("PostUpdateSlave" + logMsg);
                        }
                        else if (dbMgrRetCode == 0)
                        {
                            logMsg = String.Format(" > Nessun record di dispositivo matricola {0} e slave {1} aggiornato", jsonReq.matricola_dispositivo, jsonReq.id_slave);
                            _logger.Warn("PostUpdateSlave" + logMsg);
                        }
                        else
                        {
                            logMsg = String.Format(" > Problemi nell'esecuzione della UPDATE dispositivo matricola {0} e slave {1}", jsonReq.matricola_dispositivo, jsonReq.id_slave);
                            _logger.Error("PostUpdateSlave" + logMsg);
                        }
                        
                        // Zero rows counts as failure, so an unknown serial/slave pair is rolled
                        // back and reported as 500, not 404.
                        if (dbMgrRetCode > 0)
                        {
                            dbMgrStatoImpianto.CommitTransaction();
                        }
                        else
                        {
                            dbMgrStatoImpianto.RollbackTransaction();

                            HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500
                        }
                    }
                    else
                    {
                        _logger.Error("PostUpdateSlave > Connessione a DB fallita");

                        HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500
                    }
                }
            }
            catch(Exception e)
            {
                _logger.Error("PostUpdateSlave > ECCEZIONE: " + e);
                
                HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500

                if (dbMgrStatoImpianto != null)
                {
                    dbMgrStatoImpianto.RollbackTransaction();
                }
                
                // Ends the request after logging and rollback; finally still runs first and
                // disconnects.
                return;
            }
            finally
            { 
                // Closes the connection on every path once the manager exists.
                if (dbMgrStatoImpianto != null)
                { 
                    dbMgrStatoImpianto.Disconnect();
                }
            }
        }
    }
}
