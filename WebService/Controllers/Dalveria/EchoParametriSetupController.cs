/*
 * Stores the parameter values a device echoes back for its slaves, read from a DalleDexParAck
 * body. In one transaction it walks each slave entry and each parameter of that slave. For each
 * one it tries a named UPDATE with the device serial, slave id, parameter id, value and reception
 * time; when no row is updated, the same values go to an INSERT, so each parameter is upserted. A
 * failure stops both loops and leads to rollback with status 500; otherwise the transaction is
 * committed. A null body gives 406 with no database access.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using DALVERIA.Talrilix;
using WebService.Utilities;


namespace WebService.Controllers.Dalveria
{
    [Route("/api/dalveria/")]
    public class EchoParametriSetupController : Controller
    {
        /// <summary>
        /// Static, so one logger serves every controller instance.
        /// </summary>
        static NLogLogger _logger = new NLogLogger("DalveriaEchoParametriSetupControllerLogger");

        public EchoParametriSetupController()
        {
            string concatMsg = "EchoParametriSetupController";
            try
            {
                _logger.Trace(concatMsg + " > Costruttore");
            }
            catch (Exception e)
            {
                _logger.Error(concatMsg + " > ECCEZIONE: " + e);
            }
        }

        [HttpPost("/api/dalveria/[controller]")]
        public void PostEchoParametriSetup([FromBody]DalleDexParAck jsonReq)
        {
            DbManagerStatoImpianto dbm = null;
            string concatMsg = "";
            long dbResult = Utils.RES_QUERY_ERROR;

            try
            {
                if (jsonReq == null)
                {
                    // Ritorna codice di stato 406 (Not Acceptable)
                    this.HttpContext.Response.StatusCode = 406;
                    dbResult = Utils.RES_QUERY_ERROR;
                    concatMsg = " > Errore in JSON ricevuto: " + Utils.ObjectToJsonString(typeof(DalleDexParAck), jsonReq);
                    _logger.Error("PostEchoParametriSetup" + concatMsg);
                }
                else
                {
                    concatMsg = " > JSON DalleDexParAck ricevuto: " + Utils.ObjectToJsonString(typeof(DalleDexParAck), jsonReq);
                    _logger.Info("PostEchoParametriSetup" + concatMsg);
                    concatMsg = " > Dati significativi ricevuti: " +
                                    "matricola_dispositivo=" + jsonReq.DeviceIdCode + ", ts_invio=" + jsonReq.TimeStamp +
                                    " (" + DateTimeUtils.TimestampToDateTime((ulong)jsonReq.TimeStamp) + ")";
                    _logger.Trace("PostEchoParametriSetup" + concatMsg);

                    dbm = new DbManagerStatoImpianto();
                    if (dbm.Connect())
                    {
                        dbm.BeginTransaction();
                        // Starting at 0 lets the loop guards pass on entry. With an empty
                        // SlavePars array nothing runs and the empty transaction is still
                        // committed.
                        dbResult = 0;

                        // Both loops also test dbResult >= 0, so a failure on any parameter stops
                        // the inner loop and then the outer one, leaving the remaining parameters
                        // unprocessed. A null SlavePars or parameters array throws on Length and
                        // ends in the catch with 500.
                        for (int i = 0; i < jsonReq.SlavePars.Length && dbResult >= 0; i++)
                        {
                            // slaveId and parId arrive as strings: "3" parses to 3, while a
                            // non-numeric value throws, and the catch rolls back everything this
                            // request has written.
                            int slaveId = int.Parse(jsonReq.SlavePars[i].slaveId, System.Globalization.NumberStyles.Integer);

                            for (int j = 0; j < jsonReq.SlavePars[i].parameters.Length && dbResult >= 0; j++)
                            {
                                int parId = int.Parse(jsonReq.SlavePars[i].parameters[j].parId, System.Globalization.NumberStyles.Integer);
                                
                                // The same array feeds both the UPDATE and the fallback INSERT, so
                                // both use the same reception timestamp.
                                Parameter[] pars = {
                                    new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode),
                                    new Parameter("param_id_slave", slaveId),
                                    new Parameter("param_id_parametro", parId),
                                    new Parameter("param_valore_parametro", jsonReq.SlavePars[i].parameters[j].parValue),
                                    new Parameter("param_ts_ricezione", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now))
                                };

                                // Example: slave "1" sends parameters 10 and 11, and only 10
                                // exists. Parameter 10 updates one row; parameter 11 updates none,
                                // is inserted, and dbResult is set to 1; the transaction then
                                // commits.
                                dbResult = dbm.UpdateQuery("UpdtEchoParametroSetup", pars);
                                {
                                    if (dbResult > 0)
                                    {
                                        concatMsg = " > UPDATE parametro setup " + parId + " slave " + slaveId + " matricola " + jsonReq.DeviceIdCode + " OK";
                                        _logger.Trace("PostEchoParametriSetup" + concatMsg);
                                    }
                                    else if (dbResult == 0)
                                    {
                                        concatMsg = " > Nessun record di parametro setup " + parId + " slave " + slaveId + " matricola " + jsonReq.DeviceIdCode + " aggiornato. "+
                                                    "Si effettua inserimento";
                                        _logger.Info("PostEchoParametriSetup" + concatMsg);

                                        bool insOk = dbm.InsertQuery("InsEchoParametroSetup", pars);
                                        if (insOk)
                                        {
                                            concatMsg = " > INSERT parametro setup " + parId + " slave " + slaveId + " matricola " + jsonReq.DeviceIdCode + " OK";
                                            _logger.Trace("PostEchoParametriSetup" + concatMsg);
                                            // InsertQuery returns a bool, so a successful insert
                                            // sets dbResult to 1, the same as a one-row update.
                                            dbResult = 1;
                                        }
                                        else
                                        {
                                            concatMsg = " > Problemi nell'esecuzione della INSERT parametro setup " + parId + " slave " + slaveId + " dispositivo " + jsonReq.DeviceIdCode;
                                            _logger.Error("PostEchoParametriSetup" + concatMsg);
                                            dbResult = Utils.RES_QUERY_ERROR;
                                        }
                                    }
                                    else
                                    {
                                        // dbResult keeps the value UpdateQuery returned, and the
                                        // loop guards decide from it whether processing continues.
                                        concatMsg = " > Problemi nell'esecuzione della UPDATE parametro setup " + parId + " slave " + slaveId + " dispositivo " + jsonReq.DeviceIdCode;
                                        _logger.Error("PostEchoParametriSetup" + concatMsg);
                                    }
                                }
                            }
                        }

                        // Unlike the acknowledgement and configuration controllers, this test also
                        // commits on 0, which here can only remain when no parameter was
                        // processed.
                        if (dbResult >= 0)
                        {
                            dbm.CommitTransaction();
                            dbResult = 1;
                        }
                        else
                        {
                            // In caso di problemi da parte di una query, si interrompe l'esecuzione delle query successive
                            dbm.RollbackTransaction();
                            // Ritorna codice di stato 500 (Internal server error)
                            this.HttpContext.Response.StatusCode = 500;
                        }
                    }
                    else
                    {
                        concatMsg = " > Problemi di connessione al DB";
                        _logger.Warn("PostEchoParametriSetup" + concatMsg);
                        // Ritorna codice di stato 500 (Internal server error)
                        this.HttpContext.Response.StatusCode = 500;
                    }

                    concatMsg = " > Concluse operazioni per dispositivo " + jsonReq.DeviceIdCode;
                    _logger.Info("PostEchoParametriSetup" + concatMsg);
                }
            }
            catch (Exception e)
            {
                _logger.Error("PostEchoParametriSetup > ECCEZIONE: " + e);

                this.HttpContext.Response.StatusCode = 500;
                dbResult = Utils.RES_QUERY_ERROR;

                if (dbm != null)
                {
                    dbm.RollbackTransaction();
                }
            }
            finally
            {
                if (dbm != null)
                {
                    // Runs on every path after the manager is created, so the connection is
                    // released even after an exception.
                    dbm.Disconnect();
                }
            }

            return;
        }
    }
}
