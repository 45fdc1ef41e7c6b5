/*
 * Handles a POST to /api/dalveria/SetParametriSetup that carries setup values for one device and
 * slave, and runs one "UpdtSetParametroSetup" update per parameter inside a single transaction.
 * The batch is all-or-nothing on errors: a negative update result stops the loop and rolls back
 * every earlier update. An update that changes zero rows is only warned about and still committed.
 * A missing body answers 406, and a connection failure or an exception answers 500. The connection
 * is closed in finally.
 */
using System;
using System.Data;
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
    #region Class SetParametriSetupController
    [Route("/api/dalveria/")]
    public class SetParametriSetupController : Controller
    {
        #region _logger
        /// <summary>
        /// Static logger shared by every per-request instance of this controller.
        /// </summary>
        private static readonly NLogLogger _logger = new NLogLogger("DalveriaSetParametriSetupControllerLogger"); // classe x log
        #endregion _logger

        #region Constructor
        /// <summary>
        /// Only traces creation, which happens once per request.
        /// </summary>
        public SetParametriSetupController()
        {
            string sRefMethod = "SetParametriSetupController";             // stringa x identificare il metodo in chiamate di log

            try
            {
                _logger.Trace($"{sRefMethod} > Costruttore");
            }
            catch (Exception exc) { _logger.Error($"{sRefMethod} > ECCEZIONE: {exc}"); }
        }
        #endregion Constructor

        #region PostSetParametriSetup
        /// <summary>
        /// Websevice di set parametri setup, prevede inserimento parametri su db
        /// </summary>
        [HttpPost("/api/dalveria/[controller]")]
        public void PostSetParametriSetup([FromBody] NorleVia jsonReq)
        {
            // Stays null on the 406 path, so finally and catch skip the database calls there.
            DbManagerStatoImpianto dbCmnd = null;       // istanza classe gestione database
            string sMessage = "";                       // stringa messaggio
            long lResRq = Utils.RES_QUERY_ERROR;                           // risultato richiesta
            try
            {
                // Null when the body could not be bound to NorleVia; nothing is written.
                if (jsonReq == null)                                        // json request
                {
                    HttpContext.Response.StatusCode = 406;                  // return Status Code
                    lResRq = Utils.RES_QUERY_ERROR;
                    sMessage = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(NorleVia), jsonReq)}";
                    _logger.Error($"PostSetParametriSetup{sMessage}");
                    return;
                }
                else
                {
                    sMessage = $" > JSON {typeof(NorleVia).Name} ricevuto: {Utils.ObjectToJsonString(typeof(NorleVia), jsonReq)}";
                    _logger.Info($"PostSetParametriSetup{sMessage}");      // log chiamata
                    sMessage = $" > Dati significativi ricevuti: matricola_dispositivo={jsonReq.DeviceIdCode}, slave_id={jsonReq.SlaveIdDest}";
                    _logger.Trace($"PostSetParametriSetup{sMessage}");
                    dbCmnd = new DbManagerStatoImpianto();
                    if (dbCmnd.Connect())
                    {
                        dbCmnd.BeginTransaction();
                        // Starting at 0 means an empty Params list commits an empty transaction
                        // instead of being treated as an error. A null Params throws in foreach
                        // and reaches the catch.
                        lResRq = 0;
                        // Every parameter is updated with the same device and slave; only the id,
                        // value and timestamp change.
                        foreach (Param par in jsonReq.Params)
                        {
                            // parametri x query
                            Parameter[] queryParam = new Parameter[5];
                            queryParam[0] = new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode, ParameterDirection.Input);
                            // SlaveIdDest is parsed on every iteration, so a non-numeric value
                            // fails on the first parameter, before any update.
                            queryParam[1] = new Parameter("param_id_slave", int.Parse(jsonReq.SlaveIdDest), ParameterDirection.Input);
                            queryParam[2] = new Parameter("param_id_parametro", int.Parse(par.parId), ParameterDirection.Input);
                            queryParam[3] = new Parameter("param_valore_setup", par.parValue, ParameterDirection.Input);
                            // Each parameter takes its own timestamp, so rows in one request can
                            // differ slightly.
                            queryParam[4] = new Parameter("param_ts_setup", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now), ParameterDirection.Input);
                            // The branches below treat the result as positive for rows updated,
                            // zero for none, and negative for an error.
                            lResRq = dbCmnd.UpdateQuery("UpdtSetParametroSetup", queryParam);
                            if (lResRq > 0)
                            {
                                sMessage = $" > UPDATE parametro {par.parId} (valore_setup: {par.parValue}) slave {jsonReq.SlaveIdDest} matricola {jsonReq.DeviceIdCode} OK";
                                _logger.Trace($"PostSetParametriSetup{sMessage}");
                            }
                            else if (lResRq == 0)
                            {
                                // A zero result, for example an id with no matching row, is only a
                                // warning; the loop continues and the batch can still commit.
                                sMessage = $" > Parametro {par.parId} (valore_setup: {par.parValue}) slave {jsonReq.SlaveIdDest} matricola {jsonReq.DeviceIdCode} non aggiornato";
                                _logger.Warn($"PostSetParametriSetup{sMessage}");
                            }
                            else
                            {
                                sMessage = $" > Problemi nell'esecuzione della UPDATE parametro {par.parId} (valore_setup: {par.parValue}) slave {jsonReq.SlaveIdDest} dispositivo {jsonReq.DeviceIdCode}";
                                _logger.Error($"PostSetParametriSetup{sMessage}");
                                // Break keeps the negative value in lResRq, so the test below
                                // rolls back. Example: A→1, B→-1 stops before C, and A's update is
                                // undone.
                                break;
                            }
                        }
                        // Only the last result reaches this test, because any negative one breaks
                        // the loop. Example: A→1, B→0, C→1 ends at 1 and commits all three.
                        if (lResRq >= 0)
                        {
                            dbCmnd.CommitTransaction();
                            // Set back to 1 after the commit, whatever count the last update
                            // returned.
                            lResRq = 1;
                        }
                        else
                        {
                            dbCmnd.RollbackTransaction();
                            // Rolled back updates are reported to the caller only as 500.
                            HttpContext.Response.StatusCode = 500;          // return Status Code
                        }
                    }
                    else
                    {
                        sMessage = $" > Problemi di connessione al DB";
                        _logger.Warn($"PostSetParametriSetup{sMessage}");
                        // No transaction was opened, so none is rolled back.
                        HttpContext.Response.StatusCode = 500;              // return Status Code
                    }
                    sMessage = $" > Concluse operazioni per dispositivo {jsonReq.DeviceIdCode}";        // loggo
                    _logger.Info($"PostSetParametriSetup{sMessage}");
                }
                return;
            }
            catch (Exception exc)
            {
                // Catches parse failures of slave or parameter ids, a null Params, and database
                // exceptions.
                _logger.Error($"PostSetParametriSetup > ECCEZIONE: {exc}");
                HttpContext.Response.StatusCode = 500;
                lResRq = Utils.RES_QUERY_ERROR;
                // Undoes any updates already run in this request's transaction.
                if (dbCmnd != null)
                    dbCmnd.RollbackTransaction();
                return;
            }
            finally
            {
                // Finally runs on every return path, so each opened connection is closed once.
                if (dbCmnd != null)
                    dbCmnd.Disconnect();                                    // disconnessione da DB
            }
        }
        #endregion PostSetParametriSetup
    }
    #endregion Class SetParametriSetupController
}
