/*
 * Saves a user's preferred unit of measure for each category from a POST to
 * /api/web/InsUpdtUnitaMisuraUtente. Each entry in preferenze is written as an upsert inside a
 * single DbManagerStatoImpianto transaction: UpdtUnitaMisuraUtente is tried first, and
 * InsUnitaMisuraUtente runs only when no row was updated. The first failing entry stops the loop,
 * and qRet, which carries the outcome of the last entry processed, decides between a commit and a
 * rollback with status 500. The action returns nothing, so the result is reported only through the
 * response status code.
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

using WebService.Models.WebClient.InsUpdtUnitaMisuraUtente;


namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class InsUpdtUnitaMisuraUtenteController : Controller
    {
        /// <summary>
        /// Static logger shared across all requests.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebInsUpdtUnitaMisuraUtenteControllerLogger");

        public InsUpdtUnitaMisuraUtenteController()
        {
            string nameMethod = "InsUpdtUnitaMisuraUtenteController";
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
        public void PostInsUpdtUnitaMisuraUtente([FromBody]InsUpdtUnitaMisuraUtenteReq jsonReq)
        {
            DbManagerStatoImpianto db = null;
            string strLog = "";
            // Holds the outcome of the latest entry processed, so after the loop it reflects
            // either the last success or the entry that failed.
            Int64 qRet = Utils.RES_QUERY_ERROR;

            try
            {
                strLog = $" > Ricevuta richiesta da IP {this.HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress}";
                _logger.Debug("PostInsUpdtUnitaMisuraUtente" + strLog);

                // Only null is checked; an empty preferenze array is accepted, and it commits
                // without writing anything.
                if (jsonReq == null || jsonReq.id_utente == null || jsonReq.preferenze == null)
                {
                    strLog = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(WebService.Models.WebClient.InsUpdtUnitaMisuraUtente.InsUpdtUnitaMisuraUtenteReq), jsonReq)}";
                    _logger.Error("PostInsUpdtUnitaMisuraUtente" + strLog);

                    this.HttpContext.Response.StatusCode = 406; //406 Not Acceptable
                    return;
                }

                strLog = $" > JSON InsUpdtUnitaMisuraUtenteReq ricevuto: {Utils.ObjectToJsonString(typeof(WebService.Models.WebClient.InsUpdtUnitaMisuraUtente.InsUpdtUnitaMisuraUtenteReq), jsonReq)}";
                _logger.Info("PostInsUpdtUnitaMisuraUtente" + strLog);

                db = new DbManagerStatoImpianto();

                if (db.Connect())
                {

                    // One transaction spans all entries, so a failure on any entry also undoes the
                    // entries already written.
                    db.BeginTransaction();

                    for (int ii=0; ii < jsonReq.preferenze.Length; ii++)
                    {
                        // The same parameters serve the update and, when needed, the insert for
                        // this category.
                        Parameter[] parameters =
                        {
                            new Parameter("param_id_utente", jsonReq.id_utente, System.Data.ParameterDirection.Input),
                            new Parameter("param_id_categoria", jsonReq.preferenze[ii].id_categoria, System.Data.ParameterDirection.Input),
                            new Parameter("param_id_unita_misura", jsonReq.preferenze[ii].id_unita_misura, System.Data.ParameterDirection.Input),
                        };

                        qRet = db.UpdateQuery("UpdtUnitaMisuraUtente", parameters);
                        // A positive value means an existing row for this user and category was
                        // changed.
                        if (qRet > 0)
                        {
                            strLog = $" > UPDATE unità di misura ({jsonReq.preferenze[ii].id_unita_misura}) per categoria {jsonReq.preferenze[ii].id_categoria} di utente {jsonReq.id_utente} OK";
                            _logger.Trace("PostInsUpdtUnitaMisuraUtente" + strLog);
                        }
                        else
                        {
                            // Zero updated rows is the case where no row exists yet, so the entry
                            // is inserted instead.
                            if (qRet == 0)
                            {
                                strLog = $" > Nessun record per categoria {jsonReq.preferenze[ii].id_categoria} di utente {jsonReq.id_utente} trovato. Si effettua inserimento";
                                _logger.Info("PostInsUpdtUnitaMisuraUtente" + strLog);

                                if (db.InsertQuery("InsUnitaMisuraUtente", parameters))
                                {
                                    strLog = $" > INSERT unità di misura ({jsonReq.preferenze[ii].id_unita_misura}) per categoria {jsonReq.preferenze[ii].id_categoria} di utente {jsonReq.id_utente} OK";
                                    _logger.Trace("PostInsUpdtUnitaMisuraUtente" + strLog);
                                    // Sets a successful insert to a positive qRet, so the commit
                                    // check treats it like a successful update.
                                    qRet = 1;
                                }
                                else
                                {
                                    strLog = $" > Problemi nell'esecuzione della INSERT unità di misura ({jsonReq.preferenze[ii].id_unita_misura}) per categoria {jsonReq.preferenze[ii].id_categoria} di utente {jsonReq.id_utente}";
                                    _logger.Error("PostInsUpdtUnitaMisuraUtente" + strLog);
                                    // Setting the error value and breaking keeps the failure in
                                    // qRet, so no later entry can replace it with a success.
                                    qRet = Utils.RES_QUERY_ERROR;
                                    break;
                                }
                            }
                            else 
                            {
                                strLog = $" > Problemi nell'esecuzione della UPDATE unità di misura ({jsonReq.preferenze[ii].id_unita_misura}) per categoria {jsonReq.preferenze[ii].id_categoria} di utente {jsonReq.id_utente}";
                                _logger.Error("PostInsUpdtUnitaMisuraUtente" + strLog);
                                // The update's own negative result stays in qRet and ends the
                                // loop, so the commit check sees the failure.
                                break;
                            }
                        }
                    }

                    // Example with two entries: the first is updated (qRet 1), and the second
                    // updates 0 rows and is then inserted (qRet 1), so the transaction commits. If
                    // that insert fails instead, the loop stops with the error value and the check
                    // depends on it. An empty list commits through its own condition, because the
                    // loop never sets qRet.
                    if (qRet>0 || jsonReq.preferenze.Length == 0)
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
                    _logger.Error("PostInsUpdtUnitaMisuraUtente > Connessione a DB fallita");
                    this.HttpContext.Response.StatusCode = 500;
                }
            }
            catch (Exception e)
            {
                _logger.Error("PostInsUpdtUnitaMisuraUtente > ECCEZIONE: " + e);
                this.HttpContext.Response.StatusCode = 500;
                // Undoes the entries written so far when processing throws, for example on a null
                // element in preferenze.
                if (db != null)
                    db.RollbackTransaction();
            }
            finally
            {
                if (db != null)
                    db.Disconnect();
            }
        }
    }
}
