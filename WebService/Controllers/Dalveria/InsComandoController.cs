/*
 * Handles a POST to /api/dalveria/InsComando that carries a command for a device and writes it as
 * one row through the "InsComando" insert, inside a database transaction. The request is logged, a
 * DbManagerStatoImpianto connection is opened, the command parameters are padded to five strings,
 * and the numeric fields are parsed before the insert runs. A successful insert is committed; a
 * failed insert or any exception rolls back and answers 500, and a missing body answers 406. The
 * response has no body, so the caller learns the outcome only from the status code.
 */
using System;
using System.Data;
using System.Linq;
using DALVERIA;
using DALVERIA.Talrilix;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenriRio.Core;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using WebService.DbManagement;
using WebService.Utilities;

namespace WebService.Controllers.Dalveria
{
    #region Class InsComandoController
    [Route("/api/dalveria/")]
    public class InsComandoController : Controller
    {
        #region _logger
        /// <summary>
        /// Static, so one logger is shared by every controller instance; ASP.NET Core creates a new
        /// controller for each request.
        /// </summary>
        private static readonly NLogLogger _logger = new NLogLogger("DalveriaInsComandoControllerLogger"); // classe x log
        #endregion _logger

        #region Constructor
        /// <summary>
        /// Runs once per request, because the framework builds a new controller each time; it only
        /// traces that it was created.
        /// </summary>
        public InsComandoController()
        {
            string sRefMethod = "InsComandoController";             // stringa x identificare il metodo in chiamate di log

            try
            {
                _logger.Trace($"{sRefMethod} > Costruttore");
            }
            catch (Exception exc) { _logger.Error($"{sRefMethod} > ECCEZIONE: {exc}"); }
        }
        #endregion Constructor

        #region PostInsComando
        /// <summary>
        /// Inserimento dati di comando ( comandando esterno, da DALVERIA ) su DB
        /// </summary>
        [HttpPost("/api/dalveria/[controller]")]
        public void PostInsComando([FromBody] LanneTo jsonReq)
        {
            // Stays null until the request passes validation, so catch and finally can tell
            // whether there is a connection to roll back or close.
            DbManagerStatoImpianto dbCmnd = null;       // istanza classe gestione database
            string sMessage = "";                       // stringa messaggio
            long lResRq = Utils.RES_QUERY_ERROR;                           // risultato richiesta
            try
            {
                // Null when model binding produced no LanneTo object; the method then answers 406
                // without touching the database.
                if (jsonReq == null)                                        // json request
                {
                    HttpContext.Response.StatusCode = 406;                  // return Status Code
                    lResRq = Utils.RES_QUERY_ERROR;
                    sMessage = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(LanneTo), jsonReq)}";
                    _logger.Error($"PostInsComando{sMessage}");
                    return;
                }
                else
                {
                    sMessage = $" > JSON {typeof(LanneTo).Name} ricevuto: {Utils.ObjectToJsonString(typeof(LanneTo), jsonReq)}";
                    _logger.Info($"PostInsComando{sMessage}");      // log chiamata
                    // Key fields are traced separately so the full JSON above can be matched to
                    // the device, slave and user.
                    sMessage = $" > Dati significativi ricevuti: matricola_dispositivo={jsonReq.DeviceIdCode}, slave_id={jsonReq.SlaveIdDest}, progr_comando={jsonReq.CmdNum}, id_comando={jsonReq.CmdId}, id_utente={jsonReq.UserIdCode}";
                    _logger.Trace($"PostInsComando{sMessage}");
                    dbCmnd = new DbManagerStatoImpianto();
                    // If Connect returns false, no transaction is opened and the method goes to
                    // the 500 branch.
                    if (dbCmnd.Connect())
                    {
                        dbCmnd.BeginTransaction();
                        // The insert always receives five parameter values; slots the request does
                        // not fill are sent as empty strings.
                        string[] par = new[] { "", "", "", "", "" };
                        // Example: CmdParams ["10","20"] gives par = ["10","20","","",""]. A null
                        // CmdParams leaves all five empty.
                        if (jsonReq.CmdParams != null)
                            for (int i = 0; i < Utils.MAX_CMD_PARAMETERS; i++)
                            {
                                // Stops a shorter list from being indexed past its end, because
                                // the loop runs to MAX_CMD_PARAMETERS whatever the list length.
                                if (i < jsonReq.CmdParams.Count)
                                    par[i] = jsonReq.CmdParams.ElementAt(i);
                            }
                        // parametri x query
                        Parameter[] queryParam = new Parameter[11];
                        // int.Parse throws if CmdNum is not numeric or is null. The catch then
                        // rolls back the transaction already begun and answers 500.
                        queryParam[0] = new Parameter("param_progr_comando", int.Parse(jsonReq.CmdNum), ParameterDirection.Input);
                        queryParam[1] = new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode, ParameterDirection.Input);
                        queryParam[2] = new Parameter("param_id_comando", jsonReq.CmdId, ParameterDirection.Input);
                        queryParam[3] = new Parameter("param_id_slave", int.Parse(jsonReq.SlaveIdDest), ParameterDirection.Input);
                        queryParam[4] = new Parameter("param_param_1", par[0], ParameterDirection.Input);
                        queryParam[5] = new Parameter("param_param_2", par[1], ParameterDirection.Input);
                        queryParam[6] = new Parameter("param_param_3", par[2], ParameterDirection.Input);
                        queryParam[7] = new Parameter("param_param_4", par[3], ParameterDirection.Input);
                        queryParam[8] = new Parameter("param_param_5", par[4], ParameterDirection.Input);
                        queryParam[9] = new Parameter("param_id_utente", int.Parse(jsonReq.UserIdCode), ParameterDirection.Input);
                        // The send timestamp comes from the server clock at insert time, not from
                        // the request.
                        queryParam[10] = new Parameter("param_ts_invio", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now), ParameterDirection.Input);
                        // A true result sets lResRq to 1. A false result leaves it at the error
                        // code, which decides the rollback below.
                        if (dbCmnd.InsertQuery("InsComando", queryParam))
                        {
                            sMessage = $" > INSERT comando {jsonReq.CmdId} (progressivo {jsonReq.CmdNum}) slave {jsonReq.SlaveIdDest} matricola {jsonReq.DeviceIdCode} OK";
                            _logger.Trace($"PostInsComando{sMessage}");
                            lResRq = 1;
                        }
                        else
                        {
                            sMessage = $" > Problemi nell'esecuzione della INSERT comando {jsonReq.CmdId} (progressivo {jsonReq.CmdNum}) slave {jsonReq.SlaveIdDest} dispositivo {jsonReq.DeviceIdCode} (comando lanciato da utente {jsonReq.UserIdCode})";
                            _logger.Error($"PostInsComando{sMessage}");
                            lResRq = Utils.RES_QUERY_ERROR;
                        }
                        // This commit/rollback test works the same way as in the setup-parameters
                        // controller, so both endpoints follow one rule.
                        if (lResRq >= 0)
                        {
                            dbCmnd.CommitTransaction();
                            lResRq = 1;
                        }
                        else
                        {
                            dbCmnd.RollbackTransaction();
                            // The caller sees the failure only through this status code.
                            HttpContext.Response.StatusCode = 500;          // return Status Code
                        }
                    }
                    else
                    {
                        sMessage = $" > Problemi di connessione al DB";
                        _logger.Warn($"PostInsComando{sMessage}");
                        // No transaction was opened, so there is nothing to roll back here.
                        HttpContext.Response.StatusCode = 500;              // return Status Code
                    }
                    // Logged on both the success and the failure branch once a connection attempt
                    // was made.
                    sMessage = $" > Concluse operazioni per dispositivo {jsonReq.DeviceIdCode}";        // loggo
                    _logger.Info($"PostInsComando{sMessage}");
                }
                return;
            }
            catch (Exception exc)
            {
                // Catches parse errors and database exceptions raised anywhere after validation.
                _logger.Error($"PostInsComando > ECCEZIONE: {exc}");
                HttpContext.Response.StatusCode = 500;
                lResRq = Utils.RES_QUERY_ERROR;
                // dbCmnd can be non-null even if the exception happened before BeginTransaction,
                // for example inside Connect. Rollback is still called in that case.
                if (dbCmnd != null)
                    dbCmnd.RollbackTransaction();
                return;
            }
            finally
            {
                // Finally runs after every return, including the early 406 return, where dbCmnd is
                // still null and nothing is closed.
                if (dbCmnd != null)
                    dbCmnd.Disconnect();                                    // disconnessione da DB
            }
        }
        #endregion PostInsComando
    }
    #endregion Class InsComandoController
}
