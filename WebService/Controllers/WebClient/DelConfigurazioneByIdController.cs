/*
 * Handles a POST that deletes one configuration record by id through the DelConfigurazione stored
 * procedure, run inside a transaction on a per-request DbManagerStatoImpianto. The result is a
 * bare boolean. It is true only after a delete touched at least one row and the transaction was
 * committed. Every other outcome returns false with a status of 406 for a missing body or a
 * non-positive id, or 500 for a failed connection, zero deleted rows, a query error or an
 * exception. The manager is disconnected in the finally block whenever it was created.
 */
using System;
using Microsoft.AspNetCore.Mvc;

using WebService.DbManagement;
using WebService.Models.WebClient.DelConfigurazioneById;
using WebService.Utilities;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Controller per l'operazione di DEL di una configurazione mediante ID (da web app).
    /// </summary>
    [Route("/api/web/")]
    public class DelConfigurazioneByIdController : Controller
    {
        private static NLogLogger _logger = new NLogLogger("WebDelConfigurazioneByIdControllerLogger");

        /// <summary>
        /// Costruttore.
        /// </summary>
        public DelConfigurazioneByIdController()
        {
            // Logging
            string strMsg = "DelConfigurazioneByIdController";

            // Only logs construction; the catch stops a logging failure from breaking controller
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
        /// Delete di una configurazione mediante ID.
        /// </summary>
        /// <param name="jsonReq">Oggetto JSON in input.</param>
        /// <returns>Oggetto JSON di risposta.</returns>
        [HttpPost("/api/web/[controller]")]
        public bool PostDelConfigurazione([FromBody]DelConfigurazioneByIdReq jsonReq)
        {
            // Starts false, so every path that does not reach the commit returns false without
            // having to set it.
            bool bOK = false;
            DbManagerStatoImpianto dbManagerS = null;

            // Output
            string strOut = "";
            long lRes = Utils.RES_QUERY_ERROR;

            try
            {
                // Logging su IP
                strOut = String.Format(" > Ricevuta richiesta da IP {0}",
                                       this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostDelConfigurazioneById" + strOut);

                // Controllo parametri in input
                if (jsonReq == null || jsonReq.id_configurazione <= 0)
                {
                    // Errore lettura parametri di input
                    strOut = String.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(DelConfigurazioneByIdReq), jsonReq));
                    // Ids of zero or below are rejected before any connection; for example
                    // id_configurazione = 0 gives 406 and false with no database call.
                    _logger.Error("PostDelConfigurazioneById" + strOut);

                    // Preparo JSON di risposta
                    base.HttpContext.Response.StatusCode = 406;
                    bOK = false;
                }
                else
                {
                    // Lettura OK
                    strOut = String.Format(" > JSON LoginReq ricevuto: {0}", Utils.ObjectToJsonString(typeof(DelConfigurazioneByIdReq), jsonReq));
                    _logger.Info("PostDelConfigurazioneById" + strOut);

                    // Connessione a DB
                    dbManagerS = new DbManagerStatoImpianto();
                    if (dbManagerS.Connect())
                    {
                        // Inizio transazione
                        dbManagerS.BeginTransaction();

                        // Predispongo dati da passare alla SP
                        Parameter[] inputPars = new Parameter[1];
                        // The id is the stored procedure's only input, passed through without
                        // conversion.
                        inputPars[0] = new Parameter("param_id", jsonReq.id_configurazione, System.Data.ParameterDirection.Input);


                        // Cancello record
                        if (dbManagerS.DeleteQuery("DelConfigurazione", inputPars) > 0)
                        {
                            strOut = String.Format(" > DELETE record configurazione OK");
                            _logger.Info("PostDelConfigurazioneById" + strOut);
                            // Here lRes is only a flag between the delete and the commit decision:
                            // 1 for success, RES_QUERY_ERROR otherwise.
                            lRes = 1;
                        }
                        else
                        {
                            // Zero deleted rows also land here, so deleting an id that no longer
                            // exists rolls back and answers 500, unlike the setup-parameter clean,
                            // which commits on zero rows.
                            strOut = String.Format(" > Problemi nell'esecuzione della DELETE di una configurazione");
                            _logger.Error("PostDelConfigurazioneById" + strOut);
                            lRes = Utils.RES_QUERY_ERROR;
                        }

                        // Termino transazione
                        if (lRes > 0)
                        {
                            dbManagerS.CommitTransaction();
                            // Set only after the commit call returns; if CommitTransaction throws,
                            // the catch runs and the result stays false.
                            bOK = true;
                        }
                        else
                        {
                            dbManagerS.RollbackTransaction();
                            base.HttpContext.Response.StatusCode = 500;
                        }
                    }
                    else
                    {
                        // Connessione fallita
                        _logger.Error("PostDelConfigurazioneById > Connessione a DB fallita");
                        base.HttpContext.Response.StatusCode = 500;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("PostDelConfigurazioneById > ECCEZIONE: " + ex);
                // Eccezione
                base.HttpContext.Response.StatusCode = 500;
                // Overrides any earlier value; the rollback below runs whenever the manager object
                // exists.
                bOK = false;

                // Termino transazione
                if (dbManagerS != null)
                    dbManagerS.RollbackTransaction();
            }
            finally
            {
                // Disconnessione da DB
                if (dbManagerS != null)
                    dbManagerS.Disconnect();
            }

            // Serialized as a JSON boolean; the status code is what separates a bad request from a
            // server-side failure.
            return bOK;
        }      

    }

}
