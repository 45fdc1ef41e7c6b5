/*
 * Inserts or updates a configuration record from a POST to /api/web/InsUpdtConfigurazione. After
 * validating the request, it builds one parameter set and opens a DbManagerStatoImpianto
 * transaction. The incoming id picks which query runs in it: the InsConfigurazione insert or the
 * UpdtConfigurazione update. The shared qRet decides the outcome: a positive value commits and the
 * response carries the record id, and any other value rolls back and sets status 500 on the
 * response. The finally block closes the connection on every path.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Newtonsoft.Json;
using FenriRio.Core;
using FenriRio.Core.Logging;
using WebService.DbManagement;
using WebService.Models;

using WebService.Utilities;
using FenriRio.DataAccess;
using WebService.DbManagement.SelectResults;



namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class InsUpdtConfigurazioneController : Controller
    {
        /// <summary>
        /// Static logger shared by all requests that this controller handles.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebInsUpdtConfigurazioneControllerLogger");

        public InsUpdtConfigurazioneController()
        {
            string nameMethod = "InsUpdtConfigurazioneController";
            try
            {
                _logger.Trace(nameMethod + " > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error(nameMethod + " > ECCEZIONE: " + ex);
            }
        }

        [HttpPost("/api/web/[controller]")]
        public WebService.Models.WebClient.InsUpdtConfigurazione.InsUpdtConfigurazioneResp PostInsUpdtConfigurazione([FromBody]WebService.Models.WebClient.InsUpdtConfigurazione.InsUpdtConfigurazioneReq jsonReq)
        {
            // Created up front so that the success and failure paths return the same object; on a
            // 500 it is returned without its id being assigned.
            WebService.Models.WebClient.InsUpdtConfigurazione.InsUpdtConfigurazioneResp ret = new WebService.Models.WebClient.InsUpdtConfigurazione.InsUpdtConfigurazioneResp();
            DbManagerStatoImpianto db = null;
            string strLog = "";
            // Holds the new row id from the insert or the result of the update; the commit check
            // below requires it to be positive.
            Int64 qRet = Utils.RES_QUERY_ERROR;

            try
            {
                strLog = $" > Ricevuta richiesta da IP {this.HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress}";
                _logger.Debug("PostInsUpdtConfigurazione" + strLog);

                // verifico se arrivano informazioni non valide
                if (jsonReq == null || string.IsNullOrEmpty(jsonReq.nome) || string.IsNullOrEmpty(jsonReq.tipo_dispositivo) ||
                    string.IsNullOrEmpty(jsonReq.json_configurazione) || string.IsNullOrEmpty(jsonReq.firmware) || jsonReq.id_utente<=0)
                {
                    // Reached when the body is missing, when nome, tipo_dispositivo,
                    // json_configurazione or firmware is null or empty, or when id_utente is zero
                    // or negative; descrizione, sottotipo_dispositivo and id are not checked.
                    strLog = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(WebService.Models.WebClient.InsUpdtConfigurazione.InsUpdtConfigurazioneReq), jsonReq)}";
                    _logger.Error("PostInsUpdtConfigurazione" + strLog);

                    this.HttpContext.Response.StatusCode = 406; //406 Not Acceptable
                    ret = null; // return no response
                    return ret;
                }

                strLog = $" > JSON LoginReq ricevuto: {Utils.ObjectToJsonString(typeof(WebService.Models.WebClient.InsUpdtConfigurazione.InsUpdtConfigurazioneReq), jsonReq)}";
                _logger.Info("PostInsUpdtConfigurazione" + strLog);

                db = new DbManagerStatoImpianto();

                if (db.Connect())
                {
                        // The transaction is opened before the branch, so whichever query runs,
                        // together with the row id lookup, happens inside it and can be undone
                        // together.
                        db.BeginTransaction();

                        // One array serves both queries, so param_id is also passed to the insert,
                        // where it is null or negative; descrizione is the only value routed
                        // through Utils.GetStringDBNULL, and param_ts is stamped with the server's
                        // local time at the moment of the request.
                        Parameter[] parameters =
                        {
                            new Parameter("param_id", jsonReq.id, System.Data.ParameterDirection.Input),
                            new Parameter("param_nome", jsonReq.nome, System.Data.ParameterDirection.Input),
                            new Parameter("param_descrizione", WebService.Utilities.Utils.GetStringDBNULL(jsonReq.descrizione), System.Data.ParameterDirection.Input),
                            new Parameter("param_id_utente", jsonReq.id_utente, System.Data.ParameterDirection.Input),
                            new Parameter("param_firmware", jsonReq.firmware, System.Data.ParameterDirection.Input),
                            new Parameter("param_json_configurazione", jsonReq.json_configurazione, System.Data.ParameterDirection.Input),
                            new Parameter("param_tipo_dispositivo", jsonReq.tipo_dispositivo, System.Data.ParameterDirection.Input),
                            new Parameter("param_sottotipo_dispositivo", jsonReq.sottotipo_dispositivo, System.Data.ParameterDirection.Input),
                            new Parameter("param_ts", FenriRio.Core.DateTimeUtils.DateTimeToTimeStamp(DateTime.Now), System.Data.ParameterDirection.Input),
                        };

                        // Example: an id of null or -1 inserts a new record, while an id of 0 or 5
                        // goes to the update, because 0 is not below zero.
                        if (jsonReq.id == null || jsonReq.id < 0)
                        {
                            if (db.InsertQuery("InsConfigurazione", parameters))
                            {
                                strLog = $" > INSERT record di nuova configurazione OK";
                                _logger.Info("PostInsUpdtConfigurazione" + strLog);

                                // The new row id becomes both the response id and qRet, so the
                                // commit below depends on that id being positive.
                                qRet = db.SelLastInsertRowidQuery();
                                ret.id = qRet;
                            }
                            else
                            {
                                strLog = $" > Problemi nell'esecuzione della INSERT nuova configurazione";
                                _logger.Error("PostInsUpdtConfigurazione" + strLog);
                                qRet = Utils.RES_QUERY_ERROR;
                            }
                        }
                        else
                        {
                            // The result is read as an affected-row count: positive means the
                            // record was updated, and 0 means no record with that id matched; both
                            // 0 and negative results lead to the rollback and the 500 below.
                            qRet = db.UpdateQuery("UpdtConfigurazione", parameters);
                            if (qRet > 0)
                            {
                                strLog = $" > UPDATE record di configurazione {jsonReq.id} OK";
                                _logger.Info("PostInsUpdtConfigurazione" + strLog);
                                ret.id = jsonReq.id;
                            }
                            else if (qRet == 0)
                            {
                                strLog = $" > Nessun record di configurazione {jsonReq.id} aggiornato";
                                _logger.Warn("PostInsUpdtConfigurazione" + strLog);
                            }
                            else
                            {
                                strLog = $" > Problemi nell'esecuzione della UPDATE configurazione {jsonReq.id}";
                                _logger.Error("PostInsUpdtConfigurazione" + strLog);
                            }
                        }

                        if (qRet > 0)
                        {
                            db.CommitTransaction();
                        }
                        else
                        {
                            db.RollbackTransaction();
                            this.HttpContext.Response.StatusCode = 500;
                        }          
                }
                else
                {
                    _logger.Error("PostInsUpdtConfigurazione > Connessione a DB fallita");
                    this.HttpContext.Response.StatusCode = 500;
                }                
            }
            catch (Exception e)
            {
                _logger.Error("PostInsUpdtConfigurazione > ECCEZIONE: " + e);
                this.HttpContext.Response.StatusCode = 500;
                // Undoes the open transaction when an exception escapes the insert, the update or
                // the commit.
                if (db != null)
                    db.RollbackTransaction();
            }
            finally
            {
                if (db != null)
                    db.Disconnect();
            }
            // A validation failure already returned null earlier; here ret holds an id only after
            // a commit.
            return ret;
        }
    }
}
