/*
 * Inserts or updates a machine record from a POST to /api/web/InsUpdtMacchina, following the same
 * flow as the configuration endpoint. It validates the request, opens a DbManagerStatoImpianto
 * transaction and runs InsMacchina or UpdtMacchina, chosen by the incoming id. It commits when
 * qRet is positive, and otherwise rolls back and sets status 500. The connection is closed in the
 * finally block whatever the outcome, and the response object carries the id of the record
 * written.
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

using WebService.Models.WebClient.InsUpdtMacchina;


namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class InsUpdtMacchinaController : Controller
    {
        /// <summary>
        /// Static logger shared across all requests.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebInsUpdtMacchinaControllerLogger");

        public InsUpdtMacchinaController()
        {
            string nameMethod = "InsUpdtMacchinaController";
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
        public InsUpdtMacchinaResp PostInsUpdtMacchina([FromBody]InsUpdtMacchinaReq jsonReq)
        {
            // Returned on both success and failure; its id is set only after a successful insert
            // or update.
            InsUpdtMacchinaResp ret = new InsUpdtMacchinaResp();
            DbManagerStatoImpianto db = null;
            string strLog = "";
            // The commit check below needs this to become positive, either as the new row id or as
            // the update's row count.
            Int64 qRet = Utils.RES_QUERY_ERROR;

            try
            {
                strLog = $" > Ricevuta richiesta da IP {this.HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress}";
                _logger.Debug("PostInsUpdtMacchina" + strLog);

                if (jsonReq == null || jsonReq.descrizione == null || jsonReq.id_impianto == null ||  jsonReq.flag_dismesso == null)
                {
                    // Reached when the body, descrizione, id_impianto or flag_dismesso is null;
                    // only null is checked, so an empty descrizione passes, and id is optional.
                    strLog = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(WebService.Models.WebClient.InsUpdtMacchina.InsUpdtMacchinaReq), jsonReq)}";
                    _logger.Error("PostInsUpdtMacchina" + strLog);

                    this.HttpContext.Response.StatusCode = 406; //406 Not Acceptable
                    ret = null; // return no response
                    return ret;
                }

                strLog = $" > JSON InsUpdtMacchinaReq ricevuto: {Utils.ObjectToJsonString(typeof(WebService.Models.WebClient.InsUpdtMacchina.InsUpdtMacchinaReq), jsonReq)}";
                _logger.Info("PostInsUpdtMacchina" + strLog);

                db = new DbManagerStatoImpianto();

                if (db.Connect())
                {
                        // Opened before the branch is chosen, so the write and the row id lookup
                        // can be undone together.
                        db.BeginTransaction();

                        // One array feeds both queries; param_id is still passed on insert, where
                        // it holds null or a negative value.
                        Parameter[] parameters =
                        {
                            new Parameter("param_id", jsonReq.id, System.Data.ParameterDirection.Input),
                            new Parameter("param_descrizione", jsonReq.descrizione, System.Data.ParameterDirection.Input),
                            new Parameter("param_id_impianto", jsonReq.id_impianto, System.Data.ParameterDirection.Input),
                            new Parameter("param_flag_dismesso", jsonReq.flag_dismesso, System.Data.ParameterDirection.Input),
                        };


                        // Example: an id of null or -3 inserts a new machine, while an id of 0 or
                        // 12 updates one, since only a missing or negative id selects the insert.
                        if (jsonReq.id == null || jsonReq.id < 0)
                        {
                            if (db.InsertQuery("InsMacchina", parameters))
                            {
                                strLog = $" > INSERT record di nuova macchina OK";
                                _logger.Info("PostInsUpdtMacchina" + strLog);

                                // The new row id doubles as qRet, so the commit below depends on
                                // it being positive.
                                qRet = db.SelLastInsertRowidQuery();
                                ret.id = qRet;
                            }
                            else
                            {
                                strLog = $" > Problemi nell'esecuzione della INSERT nuova macchina";
                                _logger.Error("PostInsUpdtMacchina" + strLog);
                                qRet = Utils.RES_QUERY_ERROR;
                            }
                        }
                        else
                        {

                            // Treated as a row count: a positive value means the machine was
                            // updated, 0 means no machine has that id, and a negative value means
                            // the update failed; only the positive case commits.
                            qRet = db.UpdateQuery("UpdtMacchina", parameters);
                            if (qRet > 0)
                            {
                                strLog = $" > UPDATE record di macchina {jsonReq.id} OK";
                                _logger.Info("PostInsUpdtMacchina" + strLog);
                                ret.id = jsonReq.id;
                            }
                            else if(qRet==0)
                            {
                                strLog = $" > Nessun record di macchina {jsonReq.id} aggiornato";
                                _logger.Warn("PostInsUpdtMacchina" + strLog);
                            }
                            else
                            {
                                strLog = $" > Problemi nell'esecuzione della UPDATE macchina {jsonReq.id}";
                                _logger.Error("PostInsUpdtMacchina" + strLog);
                            }
                        }

                        // A failed or empty update leaves ret.id unassigned, so the 500 status is
                        // what tells the caller it failed.
                        if (qRet>0)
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
                    _logger.Error("PostInsUpdtMacchina > Connessione a DB fallita");
                    this.HttpContext.Response.StatusCode = 500;
                }
            }
            catch (Exception e)
            {
                _logger.Error("PostInsUpdtMacchina > ECCEZIONE: " + e);
                this.HttpContext.Response.StatusCode = 500;
                // Undoes the open transaction when the insert, the update or the commit throws.
                if (db != null)
                    db.RollbackTransaction();
            }
            finally
            {
                if (db != null)
                    db.Disconnect();
            }
            return ret;
        }
    }
}
