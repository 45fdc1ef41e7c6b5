/*
 * Handles a web client's POST that takes, refreshes or releases the edit lock on one device,
 * identified by its serial (matricola_dispositivo), for one user. After checking the request, the
 * action opens its own DbManagerStatoImpianto for the call. When flag_chiudi is set it deletes the
 * lock row. Otherwise it reads the current lock and does one of three things: it inserts a new
 * lock, it rewrites the lock for the requester when the requester already holds it or
 * IsExpiredLock finds it stale, or it returns the holder's user details. Every branch leaves its
 * result in dbMgrRetCode, and one shared final step commits or rolls back the transaction from
 * that value and sets flag_esito.
 */
using Microsoft.AspNetCore.Mvc;

using System;
using System.Net;
using System.Data;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using FenriRio.DataAccess;
using FenriRio.Core.Logging;

using Newtonsoft.Json;

using WebService.Models.WebClient.ReqLockGestioneDispositivo;
using WebService.DbManagement;
using WebService.Utilities;
using FenriRio.Core;


namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class ReqLockGestioneDispositivoController : Controller
    {
        /// <summary>
        /// Static, so one logger is shared by every controller instance; ASP.NET Core builds a new
        /// controller for each request, and the constructor logs each time.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebReqLockGestioneDispositivoControllerLogger");


        /// <summary>
        /// Only writes a trace line; the try/catch keeps a logging exception from failing
        /// controller construction and so the request.
        /// </summary>
        public ReqLockGestioneDispositivoController()
        {
            string methodName = "ReqLockGestioneDispositivoController";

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
        /// The template starts with "/", so it ignores the class-level route; the [controller]
        /// token becomes the class name without "Controller", giving POST
        /// /api/web/ReqLockGestioneDispositivo. The returned object is serialised as the JSON body.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public ReqLockGestioneDispositivoResp PostReqLockGestioneDispositivo([FromBody]ReqLockGestioneDispositivoReq jsonReq)
        {
            IEnumerable<DbManagement.SelectResults.SelRtLockDispositivo> results = null;
            IEnumerable<DbManagement.SelectResults.SelUtente> resultUtenti = null;

            // Created before validation so that the holder-details branch and the final flag_esito
            // step have an object to fill; it is replaced by null only when the request fails
            // validation.
            ReqLockGestioneDispositivoResp jsonResp = new ReqLockGestioneDispositivoResp();

            DbManagerStatoImpianto dbMgrStatoImpianto = null;
            
            string logMsg = "";
            // The single value that decides commit or rollback at the end. The DELETE and UPDATE
            // branches store their row count here, the INSERT branch stores 1 or RES_QUERY_ERROR,
            // and branches that write nothing leave the initial value.
            long dbMgrRetCode = Utils.RES_QUERY_ERROR;
            
            try
            {
                // The null-conditional operator logs an empty IP instead of throwing when the
                // connection feature is absent.
                logMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostReqLockGestioneDispositivo" + logMsg);

                // id_utente and flag_chiudi are nullable, so fields missing from the JSON arrive
                // as null and are rejected here; an empty serial string still passes.
                if (
                    (jsonReq == null) ||
                    (jsonReq.matricola_dispositivo == null) ||
                    (!jsonReq.id_utente.HasValue) ||
                    (!jsonReq.flag_chiudi.HasValue)
                )
                {
                    logMsg = String.Format(" > Errore in JSON ricevuto: {0}", WebService.Utilities.Utils.ObjectToJsonString(typeof(ReqLockGestioneDispositivoReq), jsonReq));
                    _logger.Error("PostReqLockGestioneDispositivo" + logMsg);
                    HttpContext.Response.StatusCode = (int)HttpStatusCode.NotAcceptable; // 406
                    // A null return with status 406 tells the client that nothing was attempted;
                    // no database manager exists yet, so the catch and finally blocks skip it.
                    jsonResp = null;
                }
                else
                { 
                    logMsg = String.Format(" > JSON ReqLockGestioneDispositivoReq ricevuto: {0}", WebService.Utilities.Utils.ObjectToJsonString(typeof(ReqLockGestioneDispositivoReq), jsonReq));
                    _logger.Info("PostReqLockGestioneDispositivo" + logMsg);
                    
                    dbMgrStatoImpianto = new DbManagerStatoImpianto();
                
                    if (dbMgrStatoImpianto.Connect())
                    {
                        // Only JSON_FIELD_FLAG_TRUE selects release; any other value of
                        // flag_chiudi goes to the acquire/refresh path.
                        if (jsonReq.flag_chiudi == Utils.JSON_FIELD_FLAG_TRUE)
                        {
                            // The transaction is opened before the DELETE so that the shared final
                            // step can commit or roll it back.
                            dbMgrStatoImpianto.BeginTransaction();

                            Parameter[] parameters = new Parameter[] {
                                new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, ParameterDirection.Input),
                                new Parameter("param_id_utente", jsonReq.id_utente, ParameterDirection.Input)
                            };

                            // Both the serial and the requesting user's id are passed, so the
                            // release is scoped to that pair and not just to the device.
                            dbMgrRetCode = dbMgrStatoImpianto.DeleteQuery("DelLockDispositivo", parameters);
                            if (dbMgrRetCode >= 0)
                            {
                                // Zero deleted rows is only logged here; because the final step
                                // commits only when dbMgrRetCode > 0, it still ends in rollback
                                // with flag_esito false.
                                if (dbMgrRetCode == 0)
                                {
                                    logMsg = String.Format(" > Record di lock dispositivo {0} per utente con ID {1} non eliminato", jsonReq.matricola_dispositivo, jsonReq.id_utente);
                                    _logger.Warn("PostReqLockGestioneDispositivo" + logMsg);
                                }
                            }
                            else
                            {
                                logMsg = String.Format(" > Problemi nell'esecuzione della DELETE lock dispositivo");
                                _logger.Warn("PostReqLockGestioneDispositivo" + logMsg);
                            }
                        }
                        else
                        {
                            Parameter[] parameters = new Parameter[] {
                                new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, ParameterDirection.Input)
                            };

                            // The lock is looked up by device serial alone, so a lock held by any
                            // user is found.
                            results = dbMgrStatoImpianto.SelRtLockDispositiviQuery("SelLockDispositivo", parameters);

                            if (results != null)
                            {
                                if (results.Any())
                                {
                                    // Only the first row is used if the query returns more than
                                    // one.
                                    DbManagement.SelectResults.SelRtLockDispositivo result = results.First();
                                    
                                    // The requester may write the lock in two cases: it already
                                    // holds it (a keepalive refresh), or the other holder's
                                    // keepalive is older than the allowed window (a takeover).
                                    if (   (jsonReq.id_utente == result.id_utente) 
                                        || IsExpiredLock(result.ts_keepalive) 
                                    )
                                    {
                                        // UPDATE del lock
                                        dbMgrStatoImpianto.BeginTransaction();

                                        // The same UPDATE serves both cases: it sets the owner to
                                        // the requester and the keepalive to the current local
                                        // time.
                                        Parameter[] parametersUpdt = new Parameter[] {
                                            new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, ParameterDirection.Input),
                                            new Parameter("param_id_utente", jsonReq.id_utente, ParameterDirection.Input),
                                            new Parameter("param_ts_keepalive", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now), ParameterDirection.Input)
                                        };

                                        dbMgrRetCode = dbMgrStatoImpianto.UpdateQuery("UpdtLockDispositivo", parametersUpdt);
                                        
                                        // A positive row count is the only result that leads to
                                        // commit and flag_esito true below.
                                        if (dbMgrRetCode > 0)
                                        {
                                            logMsg = String.Format(" > UPDATE lock dispositivo OK");
                                            _logger.Trace("PostReqLockGestioneDispositivo" + logMsg);
                                        }
                                        else if (dbMgrRetCode == 0)
                                        {
                                            logMsg = String.Format(" > Nessun record di lock dispositivo matricola {0} aggiornato", jsonReq.matricola_dispositivo);
                                            _logger.Warn("PostReqLockGestioneDispositivo" + logMsg);
                                        }
                                        else
                                        {
                                            logMsg = String.Format(" > Problemi nell'esecuzione della UPDATE lock dispositivo");
                                            _logger.Error("PostReqLockGestioneDispositivo" + logMsg);
                                        }
                                    }
                                    else
                                    {
                                        // SELECT utente per ID
                                        Parameter[] parametersUtent = new Parameter[] {
                                            new Parameter("param_id", result.id_utente, ParameterDirection.Input)
                                        };

                                        // The lock is held by another user whose keepalive is
                                        // still fresh. No write runs, and the holder's details are
                                        // returned so the client can show who has the device.
                                        // dbMgrRetCode keeps its initial RES_QUERY_ERROR value,
                                        // the same value a failed INSERT sets, so the final step
                                        // treats this like a failed write.
                                        resultUtenti = dbMgrStatoImpianto.SelUtentiQuery("SelUtenteById", parametersUtent);

                                        if (resultUtenti != null)
                                        {
                                            if (resultUtenti.Any())
                                            {
                                                DbManagement.SelectResults.SelUtente resultUtente = resultUtenti.First();
                                                jsonResp.username = resultUtente.username;
                                                jsonResp.nome = resultUtente.nome;
                                                jsonResp.cognome = resultUtente.cognome;
                                                jsonResp.email = resultUtente.email;
                                            }
                                            else
                                            {
                                                // The lock exists but its owner id matches no user,
                                                // so the response carries no holder details.
                                                logMsg = String.Format(" > Nessun utente trovato con ID {0}", result.id_utente);
                                                _logger.Warn("PostReqLockGestioneDispositivo" + logMsg);
                                            }
                                        }
                                        else
                                        {
                                            logMsg = String.Format(" > Problemi nell'esecuzione della SELECT utente");
                                            _logger.Error("PostReqLockGestioneDispositivo" + logMsg);
                                        }
                                    }
                                }
                                else
                                {
                                    // No lock row exists for this device, so the requester
                                    // acquires it with a new row.
                                    logMsg = String.Format(" > Nessun record di matricola {0} trovato in DB", jsonReq.matricola_dispositivo);
                                    _logger.Trace("PostReqLockGestioneDispositivo" + logMsg);

                                    // INSERT del lock
                                    dbMgrStatoImpianto.BeginTransaction();

                                    Parameter[] parametersInst = new Parameter[] {
                                        new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, ParameterDirection.Input),
                                        new Parameter("param_id_utente", jsonReq.id_utente, ParameterDirection.Input),
                                        new Parameter("param_ts_keepalive", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now), ParameterDirection.Input)
                                    };
                                    
                                    // InsertQuery reports only true or false, so dbMgrRetCode is
                                    // set by hand to 1 or RES_QUERY_ERROR to fit the same > 0 test
                                    // as the DELETE and UPDATE branches.
                                    if (dbMgrStatoImpianto.InsertQuery("InsLockDispositivo", parametersInst))
                                    {
                                        logMsg = String.Format(" > INSERT lock dispositivo OK");
                                        _logger.Trace("PostReqLockGestioneDispositivo" + logMsg);

                                        dbMgrRetCode = 1;
                                    }
                                    else
                                    {
                                        logMsg = String.Format(" > Problemi nell'esecuzione della INSERT lock dispositivo");
                                        _logger.Warn("PostReqLockGestioneDispositivo" + logMsg);

                                        dbMgrRetCode = Utils.RES_QUERY_ERROR;
                                    }
                                }
                            }
                            else
                            {
                                // The lock SELECT itself failed, so the status is set to 500; no
                                // transaction was begun here, and dbMgrRetCode still holds its
                                // initial value when the final step runs.
                                _logger.Error("PostReqLockGestioneDispositivo > Errore in esecuzione query record di lock dispositivi");

                                HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500
                            }
                        }
                        
                        // The common exit for every branch. For example, an UPDATE that touches 1
                        // row commits and answers flag_esito true, while a DELETE that removes 0
                        // rows rolls back and answers false.
                        if (dbMgrRetCode > 0)
                        {
                            dbMgrStatoImpianto.CommitTransaction();
                            
                            jsonResp.flag_esito = Utils.JSON_FIELD_FLAG_TRUE;
                        }
                        else
                        {
                            dbMgrStatoImpianto.RollbackTransaction();

                            jsonResp.flag_esito = Utils.JSON_FIELD_FLAG_FALSE;
                        }
                    }
                    else
                    {
                        // On a failed connection no transaction exists; the response object is
                        // returned with status 500 and flag_esito unset.
                        _logger.Error("PostReqLockGestioneDispositivo > Connessione a DB fallita");

                        HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500
                    }
                }
            }
            catch(Exception e)
            {
                // On an exception, the response built so far is still returned, with status 500,
                // after rolling back any open work.
                _logger.Error("PostReqLockGestioneDispositivo > ECCEZIONE: " + e);
                
                HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500

                if (dbMgrStatoImpianto != null)
                {
                    dbMgrStatoImpianto.RollbackTransaction();
                }
            }
            finally
            { 
                // Runs on every path, including after the catch, so the connection opened by
                // Connect is closed once per request whenever the manager was created.
                if (dbMgrStatoImpianto != null)
                { 
                    dbMgrStatoImpianto.Disconnect();
                }
            }

            return jsonResp;
        }

        /// <summary>
        /// Decides whether a lock's last keepalive is older than DEVICE_LOCK_MAX_SECS seconds,
        /// measured against local DateTime.Now. The test is strict: if the limit were 60 and the
        /// keepalive 10:00:00, then 10:01:00 is not expired and 10:01:01 is.
        /// </summary>
        private bool IsExpiredLock(DateTime dtKeepalive)
        { 
            bool bIsExpired = false;

            DateTime dtNow = DateTime.Now;
            DateTime dtExpiredKeepalive = dtKeepalive.AddSeconds(Utils.DEVICE_LOCK_MAX_SECS);

            // CompareTo returns a positive value only when now is strictly later than the
            // deadline; it compares ticks and ignores DateTimeKind, so the stored keepalive must
            // be in the same local time base.
            if (dtNow.CompareTo(dtExpiredKeepalive) > 0)
            { 
                bIsExpired = true;
            }
            return bIsExpired;
        }
    }
}
