/*
 * Records a device's acknowledgement of a command. The POST body is bound to a DalleDexCmdAck and
 * logged. A single named UPDATE ("UpdtAckComando") then stores the result code and an
 * acknowledgement timestamp, using the command's progressive number and the device serial. The
 * update runs in a transaction on a DbManagerStatoImpianto created for this request. The action
 * returns nothing, so the outcome is carried only by the HTTP status code: left at its default
 * when at least one row is updated, otherwise set to 406 or 500.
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
    public class AckComandoController : Controller
    {
        /// <summary>
        /// Static, so one logger is shared by every controller instance, although ASP.NET Core
        /// builds a new controller for each request.
        /// </summary>
        static NLogLogger _logger = new NLogLogger("DalveriaAckComandoControllerLogger");

        public AckComandoController()
        {
            string concatMsg = "AckComandoController";
            try
            {
                _logger.Trace(concatMsg + " > Costruttore");
            }
            catch (Exception e)
            {
                _logger.Error(concatMsg + " > ECCEZIONE: " + e);
            }
        }

        /// <summary>
        /// The template starts with a slash, so it overrides the class route and the endpoint is
        /// POST /api/dalveria/AckComando, with [controller] replaced by the class name minus its
        /// Controller suffix.
        /// </summary>
        [HttpPost("/api/dalveria/[controller]")]
        public void PostAckComando([FromBody]DalleDexCmdAck jsonReq)
        {
            DbManagerStatoImpianto dbm = null;
            string concatMsg = "";
            long dbResult = Utils.RES_QUERY_ERROR;

            try
            {
                // A null model arises when the body is missing or cannot be bound to
                // DalleDexCmdAck; no database work is done in that case.
                if (jsonReq == null)
                {
                    // Ritorna codice di stato 406 (Not Acceptable)
                    this.HttpContext.Response.StatusCode = 406;
                    dbResult = Utils.RES_QUERY_ERROR;
                    concatMsg = " > Errore in JSON ricevuto: " + Utils.ObjectToJsonString(typeof(DalleDexCmdAck), jsonReq);
                    _logger.Error("PostAckComando" + concatMsg);
                }
                else
                {
                    concatMsg = " > JSON DalleDexCmdAck ricevuto: " + Utils.ObjectToJsonString(typeof(DalleDexCmdAck), jsonReq);
                    _logger.Info("PostAckComando" + concatMsg);
                    concatMsg = " > Dati significativi ricevuti: " +
                                    "matricola_dispositivo=" + jsonReq.DeviceIdCode + ", slave_id=" + jsonReq.SlaveIdDest +
                                    ", progr_comando=" + jsonReq.CmdNum + ", id_comando=" + jsonReq.CmdId + ", cod_esito=" + jsonReq.CmdResult;
                    _logger.Trace("PostAckComando" + concatMsg);

                    // Assigned before Connect so that the catch and finally blocks can still roll
                    // back and disconnect it.
                    dbm = new DbManagerStatoImpianto();
                    if (dbm.Connect())
                    {
                        dbm.BeginTransaction();

                        // CmdNum arrives as a string and is parsed with NumberStyles.Integer, so
                        // "12" or " 12 " becomes 12; a null, empty, non-numeric or out-of-range
                        // value throws and ends in the catch with status 500. CmdId and
                        // SlaveIdDest are not passed to the query and appear only in log messages.
                        Parameter[] pars = {
                            new Parameter("param_progr_comando", int.Parse(jsonReq.CmdNum, System.Globalization.NumberStyles.Integer)),
                            new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode),
                            new Parameter("param_cod_esito", jsonReq.CmdResult),
                            new Parameter("param_ts_ack", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now))
                        };

                        // The return value is read as an affected-row count: above zero means a
                        // command row matched, zero means none matched, and any other value is
                        // logged as an execution error.
                        dbResult = dbm.UpdateQuery("UpdtAckComando", pars);
                        {
                            if (dbResult > 0)
                            {
                                concatMsg = " > UPDATE comando " + jsonReq.CmdId + " (progressivo " + jsonReq.CmdNum + ") " +
                                            "slave " + jsonReq.SlaveIdDest + " matricola " + jsonReq.DeviceIdCode + " OK";
                                _logger.Trace("PostAckComando" + concatMsg);
                            }
                            else if (dbResult == 0)
                            {
                                concatMsg = " > Comando " + jsonReq.CmdId + " (progressivo " + jsonReq.CmdNum + ") " +
                                            "slave " + jsonReq.SlaveIdDest + " matricola " + jsonReq.DeviceIdCode + " non aggiornato";
                                _logger.Warn("PostAckComando" + concatMsg);
                            }
                            else
                            {
                                concatMsg = " > Problemi nell'esecuzione della UPDATE comando " + jsonReq.CmdId + " (progressivo " + jsonReq.CmdNum + ") " +
                                            "slave " + jsonReq.SlaveIdDest + " dispositivo " + jsonReq.DeviceIdCode;
                                _logger.Error("PostAckComando" + concatMsg);
                            }
                        }

                        // Only a positive count commits. An acknowledgement that matches no row
                        // (count 0) is rolled back and answered with 500, the same as a query
                        // error.
                        if (dbResult > 0)
                        {
                            dbm.CommitTransaction();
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
                        _logger.Warn("PostAckComando" + concatMsg);
                        // Ritorna codice di stato 500 (Internal server error)
                        this.HttpContext.Response.StatusCode = 500;
                    }

                    concatMsg = " > Concluse operazioni per dispositivo " + jsonReq.DeviceIdCode;
                    _logger.Info("PostAckComando" + concatMsg);
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed int.Parse, ends here: the response becomes 500
                // and the transaction is rolled back if the manager was created.
                _logger.Error("PostAckComando > ECCEZIONE: " + e);

                this.HttpContext.Response.StatusCode = 500;
                dbResult = Utils.RES_QUERY_ERROR;

                if (dbm != null)
                {
                    dbm.RollbackTransaction();
                }
            }
            finally
            {
                // Runs on every path, releasing the connection after success, failure or an
                // exception; after a 406 the manager is still null and nothing is done.
                if (dbm != null)
                {
                    dbm.Disconnect();
                }
            }

            return;
        }
    }
}
