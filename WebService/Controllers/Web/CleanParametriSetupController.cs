/*
 * Handles a POST that clears the stored setup parameters of one slave on one device by running the
 * CleanParametriSetup stored procedure inside a database transaction. The class has no Controller
 * suffix, so the [controller] token takes the full class name and the route is
 * /api/web/CleanParametriSetup. The device code and the slave id arrive as text, and the slave id
 * is parsed to an integer before the call. The action returns nothing, so the HTTP status code is
 * the only signal of the outcome: 406 for a missing body, 500 for connection, query or exception
 * failures, and left untouched otherwise. The database manager is created per request and
 * disconnected in the finally block.
 */
using System;
using Microsoft.AspNetCore.Mvc;

using WebService.DbManagement;
using WebService.Models.WebClient.CleanParametriSetup;
using WebService.Utilities;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.Web
{
    /// <summary>
    /// Controller per l'operazione di CLEAN Parametri Setup (da web app).
    /// </summary>
    [Route("/api/web/")]
    public class CleanParametriSetup : Controller
    {
        /// <summary>
        /// Static, so one logger is shared by every instance of this controller, which ASP.NET Core
        /// constructs per request.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebCleanParametriSetupLogger");

        /// <summary>
        /// Costruttore.
        /// </summary>
        public CleanParametriSetup()
        {
            // Logging
            string strMsg = "CleanParametriSetup";

            // Only logs construction; the catch keeps a logging failure from aborting controller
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
        /// Pulizia parametri setup.
        /// </summary>
        /// <param name="jsonReq">Oggetto JSON in input.</param>
        [HttpPost("/api/web/[controller]")]
        public void PostCleanParametriSetup([FromBody]CleanParametriSetupReq jsonReq)
        {
            // Declared outside the try so the catch can roll back and the finally can disconnect;
            // it stays null when validation fails, and both of those steps then skip.
            DbManagerStatoImpianto dbManagerS = null;

            // Output
            string strOut = "";
            long lRes = Utils.RES_QUERY_ERROR;

            try
            {
                #region Controllo Input

                // Controllo parametri in input
                if (jsonReq == null)
                {
                    // Errore lettura parametri JSON di input
                    base.HttpContext.Response.StatusCode = 406;
                    lRes = Utils.RES_QUERY_ERROR;
                    strOut = String.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(CleanParametriSetupReq), jsonReq));
                    _logger.Error("CleanParametriSetup" + strOut);
                    // Returns before any database work, so no manager exists and the finally block
                    // has nothing to disconnect.
                    return;
                }

                // Lettura OK
                strOut = String.Format(" > JSON NorleVia ricevuto: {0}", Utils.ObjectToJsonString(typeof(CleanParametriSetupReq), jsonReq));
                _logger.Info("CleanParametriSetup" + strOut);
                strOut = String.Format(" > Dati significativi ricevuti: matricola_dispositivo={0}, slave_id={1}",
                                       jsonReq.DeviceIdCode, jsonReq.SlaveIdDest);
                _logger.Trace("CleanParametriSetup" + strOut);

                #endregion

                // Connessione a DB
                dbManagerS = new DbManagerStatoImpianto();
                if (dbManagerS.Connect())
                {
                    // Inizio transazione
                    dbManagerS.BeginTransaction();

                    // Predispongo dati da passare alla SP
                    Parameter[] inputPars = new Parameter[2];
                    inputPars[0] = new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode, System.Data.ParameterDirection.Input);
                    // Int32.Parse with NumberStyles.Integer accepts surrounding whitespace and a
                    // leading sign, so " 3 " gives 3, while "3a" throws FormatException, null
                    // throws ArgumentNullException and a value beyond Int32 range throws
                    // OverflowException; each of these is caught below, answered with 500 and
                    // rolled back.
                    inputPars[1] = new Parameter("param_id_slave", Int32.Parse(jsonReq.SlaveIdDest, System.Globalization.NumberStyles.Integer), System.Data.ParameterDirection.Input);

                    // Cancello parametri Setup
                    lRes = dbManagerS.UpdateQuery("CleanParametriSetup", inputPars);
                    // The count from UpdateQuery picks the branch: positive means rows were
                    // cleared, zero means nothing matched that device and slave, and negative is
                    // treated as a failure.
                    if (lRes > 0)
                    {
                        strOut = String.Format(" > CLEAN parametri  slave {0} matricola {1} OK",
                                               jsonReq.SlaveIdDest, jsonReq.DeviceIdCode);
                        _logger.Trace("CleanParametriSetup" + strOut);
                    }
                    else if (lRes == 0)
                    {
                        strOut = String.Format(" > CLEAN parametri  nessun record aggiornato slave {0} matricola {1} non aggiornato",
                                               jsonReq.SlaveIdDest, jsonReq.DeviceIdCode);
                        _logger.Warn("CleanParametriSetup" + strOut);
                    }
                    else
                    {
                        strOut = String.Format(" > Problemi nell'esecuzione della CLEAN parametri Setup  slave {0} dispositivo {1}",
                                               jsonReq.SlaveIdDest, jsonReq.DeviceIdCode);
                        _logger.Error("CleanParametriSetup" + strOut);
                    }

                    // Termino transazione
                    if (lRes >= 0)
                    {
                        // Zero affected rows still commits, so clearing a slave that has no setup
                        // parameters is not an error and leaves the status code unchanged; only a
                        // negative result rolls back.
                        dbManagerS.CommitTransaction();
                        lRes = 1;
                    }
                    else
                    {
                        dbManagerS.RollbackTransaction();
                        // No body is returned, so this 500 is the only thing that tells the caller
                        // the clean failed.
                        base.HttpContext.Response.StatusCode = 500;
                    }
                }
                else
                {
                    // Log
                    strOut = String.Format(" > Problemi di connessione al DB");
                    _logger.Warn("CleanParametriSetup" + strOut);
                    // A failed connection skips the transaction entirely; execution still
                    // continues to the completion log below.
                    base.HttpContext.Response.StatusCode = 500;
                }

                // Log
                strOut = String.Format(" > Concluse operazioni per dispositivo {0}", jsonReq.DeviceIdCode);
                _logger.Info("CleanParametriSetup" + strOut);
            }
            catch (Exception ex)
            {
                // Every exception ends here, including the parse failures above; rollback is
                // attempted whenever the manager object exists.
                _logger.Error("CleanParametriSetup > ECCEZIONE: " + ex);
                // Eccezione
                base.HttpContext.Response.StatusCode = 500;
                lRes = Utils.RES_QUERY_ERROR;

                // Termino transazione
                if (dbManagerS != null)
                    dbManagerS.RollbackTransaction();

                // The finally block still runs after this return, so the connection is closed.
                return;
            }
            finally
            {
                // Disconnessione da DB
                if (dbManagerS != null)
                    dbManagerS.Disconnect();
            }
        }


    }

}
