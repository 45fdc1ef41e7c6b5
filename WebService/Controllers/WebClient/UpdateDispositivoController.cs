/*
 * Handles a web client's POST that rewrites one device record, matched by serial, with a new name,
 * machine id and the disabled/decommissioned flags. The action checks the request, opens a
 * DbManagerStatoImpianto and runs a single UPDATE inside a transaction. It commits only when at
 * least one row changed. It returns no body, so the client learns the outcome only from the HTTP
 * status: the default 200 on success, 406 for a bad request, or 500 otherwise.
 */
using Microsoft.AspNetCore.Mvc;

using System;
using System.Net;
using System.Data;

using FenriRio.DataAccess;
using FenriRio.Core.Logging;

using Newtonsoft.Json;

using WebService.Models.WebClient.UpdateDispositivo;
using WebService.DbManagement;
using WebService.Utilities;


namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class UpdateDispositivoController : Controller
    {
        /// <summary>
        /// One static logger is shared by all instances; the controller itself is created per
        /// request.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebUpdateDispositivoControllerLogger");


        public UpdateDispositivoController()
        {
            string methodName = "UpdateDispositivoController";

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
        /// The leading "/" makes this an absolute route, so the URL is /api/web/UpdateDispositivo
        /// whatever the class-level route says.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public void PostUpdateDispositivo([FromBody]UpdateDispositivoReq jsonReq)
        {
            DbManagerStatoImpianto dbMgrStatoImpianto = null;
            
            string logMsg = "";
            long dbMgrRetCode = Utils.RES_QUERY_ERROR;
            
            try
            {
                logMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostUpdateDispositivo" + logMsg);

                // All five fields must be present; the nullable id and flag fields are null when
                // missing from the JSON, while an empty name or serial string passes.
                if (
                    (jsonReq == null) ||
                (jsonReq.matricola_dispositivo == null) ||
                    (jsonReq.nome == null) ||
                    (!jsonReq.id_macchina.HasValue) ||
                    (!jsonReq.flag_disabilitato.HasValue) ||
                    (!jsonReq.flag_dismesso.HasValue)
                )
                {
                    logMsg = String.Format(" > Errore in JSON ricevuto: {0}", WebService.Utilities.Utils.ObjectToJsonString(typeof(UpdateDispositivoReq), jsonReq));
                    _logger.Error("PostUpdateDispositivo" + logMsg);
                    // The method returns with status 406 and without creating the database
                    // manager, so finally has nothing to disconnect.
                    HttpContext.Response.StatusCode = (int)HttpStatusCode.NotAcceptable; // 406
                }
                else
                { 
                    logMsg = String.Format(" > JSON LoginReq ricevuto: {0}", WebService.Utilities.Utils.ObjectToJsonString(typeof(UpdateDispositivoReq), jsonReq));
                    _logger.Info("PostUpdateDispositivo" + logMsg);
                    
                    // Created only after validation; the catch and finally blocks test it for null
                    // to tell whether any database work started.
                    dbMgrStatoImpianto = new DbManagerStatoImpianto();
                
                    if (dbMgrStatoImpianto.Connect())
                    {
                        // UPDATE record di dispositivi
                        dbMgrStatoImpianto.BeginTransaction();

                        Parameter[] parametersUpdt = new Parameter[] {
                            new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, ParameterDirection.Input),
                            new Parameter("param_nome", jsonReq.nome, ParameterDirection.Input),
                            new Parameter("param_id_macchina", jsonReq.id_macchina, ParameterDirection.Input),
                            new Parameter("param_flag_disabilitato", jsonReq.flag_disabilitato, ParameterDirection.Input),
                            new Parameter("param_flag_dismesso", jsonReq.flag_dismesso, ParameterDirection.Input),
                        };
                            
                        // The serial selects the record and the other four values overwrite its
                        // fields; dbMgrRetCode is read as an affected-row count, with negative
                        // meaning a failed query.
                        dbMgrRetCode = dbMgrStatoImpianto.UpdateQuery("UpdtDispositivo", parametersUpdt);
                            
                        if (dbMgrRetCode > 0)
                        {
                            logMsg = String.Format(" > UPDATE record di dispositivo matricola {0} OK", jsonReq.matricola_dispositivo);
                            _logger.Info("PostUpdateDispositivo" + logMsg);
                        }
                        else if (dbMgrRetCode == 0)
                        {
                            logMsg = String.Format(" > Nessun record di dispositivo matricola {0} aggiornato", jsonReq.matricola_dispositivo);
                            _logger.Warn("PostUpdateDispositivo" + logMsg);
                        }
                        else
                        {
                            logMsg = String.Format(" > Problemi nell'esecuzione della UPDATE dispositivo matricola {0}", jsonReq.matricola_dispositivo);
                            _logger.Error("PostUpdateDispositivo" + logMsg);
                        }
                        
                        // Zero rows (for example, an unknown serial) is treated like a failure:
                        // the transaction is rolled back and the client receives 500, not 200.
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
                        _logger.Error("PostUpdateDispositivo > Connessione a DB fallita");

                        HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500
                    }
                }
            }
            catch(Exception e)
            {
                _logger.Error("PostUpdateDispositivo > ECCEZIONE: " + e);
                
                HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500

                if (dbMgrStatoImpianto != null)
                {
                    dbMgrStatoImpianto.RollbackTransaction();
                }
                
                // Ends the request after the error handling; finally still runs first and closes
                // the connection.
                return;
            }
            finally
            { 
                if (dbMgrStatoImpianto != null)
                { 
                    dbMgrStatoImpianto.Disconnect();
                }
            }
        }
    }
}
