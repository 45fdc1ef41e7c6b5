/*
 * Handles the web client's request to create or modify a user account, writing through
 * DbManagerStatoImpianto inside one transaction. The request is validated and its password
 * MD5-hashed. An integrity code is derived and stored with the row: the MD5 of the username,
 * password hash, profile level and four flags. A missing or negative id inserts a row; any other
 * id first re-checks the stored row's integrity code, then updates with or without a new password.
 * The transaction commits only on a positive outcome; otherwise it rolls back, answers 500, and
 * after a query error looks up the username to set err_code 1 when another account holds it.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core.Logging;
using System;
using System.Linq;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.InsUpdtUtente;
using WebService.Models.WebClient.Login;
using WebService.Utilities;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Class-level prefix; the action's template starts with "/", so it is rooted and the endpoint
    /// resolves on its own to /api/web/InsUpdtUtente.
    /// </summary>
    [Route("/api/web/")]
    public class InsUpdtUtenteController : Controller
    {
        /// <summary>
        /// Static, so a single logger is shared by every controller instance, while ASP.NET Core
        /// builds a new controller for each request.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebInsUpdtUtenteControllerLogger");

        /// <summary>
        /// Costruttore
        /// </summary>
        public InsUpdtUtenteController()
        {
            // Runs once per request because a controller instance is created per request; the try
            // only guards the trace write.
            string methodName = "InsUpdtUtenteController";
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
        /// API chiamata inserimento/aggiornamento nominativo utente dalla webapp
        /// </summary>
        /// <param name="jsonReq">JSON req inserimento/aggiornamento nominativo utente inviato da AP</param>
        /// <returns>JSON risposta inserimento/aggiornamento nominativo utente</returns>
        [HttpPost("/api/web/[controller]")]
        public InsUpdtUtenteResp PostInsUpdtUtente([FromBody] InsUpdtUtenteReq jsonReq)
        {
            // Returned as the body: id is set only on a successful insert or update, and err_code
            // becomes 1 (username held by another row) or 2 (stored integrity code mismatch); it
            // is replaced by null when validation fails.
            InsUpdtUtenteResp resp = new InsUpdtUtenteResp();
            DbManagerStatoImpianto dbManStatoImp = null;
            string logStr = "";
            // Starts at the query-error sentinel, so any path that never gets a positive result
            // from an insert or update ends in rollback; it later holds the new row id or the
            // update's result.
            long op_outcome = Utils.RES_QUERY_ERROR;
            try
            {
                // The ?. keeps logging working when the connection feature is absent, which leaves
                // the address empty in the message.
                logStr = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostInsUpdtUtente" + logStr);

                // Only username, profile level and the four flags are required; id, password,
                // nome, cognome and email may be missing.
                if ((jsonReq == null) || (jsonReq.username == null) || (jsonReq.id_livello_profilo == null)
                    || (jsonReq.flag_gest_anagrafiche == null) || (jsonReq.flag_gest_comandi == null)
                    || (jsonReq.flag_gest_parametri_setup == null) || (jsonReq.flag_disabilitato == null))
                {
                    // Cleared so the rejected request is written to the log without its password.
                    if (jsonReq != null)
                        jsonReq.password = null;
                    logStr = string.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(InsUpdtUtenteReq), jsonReq));
                    _logger.Error("PostInsUpdtUtente" + logStr);
                    HttpContext.Response.StatusCode = 406;//Not Acceptable https://tools.ietf.org/html/rfc2616#page-66   www.restapitutorial.com/httpstatuscodes.html
                    resp = null;
                }
                else
                {
                    //convert md5 hash
                    jsonReq.password = Utils.MD5Hash(jsonReq.password);
                    // nome, cognome and email become empty strings so their parameters are never
                    // null; none of them enters the integrity code.
                    if (jsonReq.nome == null)
                        jsonReq.nome = "";
                    if (jsonReq.cognome == null)
                        jsonReq.cognome = "";
                    if (jsonReq.email == null)
                        jsonReq.email = "";

                    // The hash is held aside and the field cleared only for serialization, so the
                    // log line never shows it; it is restored before any query reads it.
                    string password = jsonReq.password;
                    jsonReq.password = null;
                    logStr = string.Format(" > JSON InsUpdtUtenteReq ricevuto: {0}", Utils.ObjectToJsonString(typeof(InsUpdtUtenteReq), jsonReq));
                    jsonReq.password = password;
                    _logger.Info("PostInsUpdtUtente" + logStr);

                    dbManStatoImp = new DbManagerStatoImpianto();
                    // When Connect fails no transaction is started and the else branch answers 500
                    // with the still-empty response.
                    if (dbManStatoImp.Connect())
                    {
                        // Started before any statement so the insert or update and the later
                        // username lookup run on one connection, and are committed or rolled back
                        // together below.
                        dbManStatoImp.BeginTransaction();

                        // Integrity code for the row as it will be written, e.g. username "op1",
                        // hash H, profile 2, flags 1,0,0,0 give MD5 of "op1" + H + "21000"; the
                        // field order must match the checks below and in login, or every stored
                        // row fails verification.
                        string cod_integrita = Utils.MD5Hash(jsonReq.username + jsonReq.password + jsonReq.id_livello_profilo.ToString() + jsonReq.flag_gest_anagrafiche.ToString()
                            + jsonReq.flag_gest_comandi.ToString() + jsonReq.flag_gest_parametri_setup.ToString() + jsonReq.flag_disabilitato.ToString());

                        // These twelve parameters serve InsUtente and UpdtUtenteConPasswd; for an
                        // insert param_id carries the null or negative id.
                        var queryParameters = new[]{
                            new FenriRio.DataAccess.Parameter("param_id", jsonReq.id, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_username", jsonReq.username, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_password", jsonReq.password, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_nome", jsonReq.nome, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_cognome", jsonReq.cognome, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_email", jsonReq.email, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_id_livello_profilo", jsonReq.id_livello_profilo, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_flag_gest_anagrafiche", jsonReq.flag_gest_anagrafiche, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_flag_gest_comandi", jsonReq.flag_gest_comandi, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_flag_gest_parametri_setup", jsonReq.flag_gest_parametri_setup, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_flag_disabilitato", jsonReq.flag_disabilitato, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_cod_integrita", cod_integrita, System.Data.ParameterDirection.Input)
                        };

                        //nuovo utente
                        if (jsonReq.id == null || jsonReq.id < 0)
                        {
                            // On success the new key is read back through the same manager and
                            // becomes both op_outcome and resp.id, so a positive id leads to the
                            // commit below.
                            if (dbManStatoImp.InsertQuery("InsUtente", queryParameters))
                            {
                                logStr = string.Format(" > INSERT record di nuovo utente OK");
                                _logger.Info("PostInsUpdtUtente" + logStr);
                                op_outcome = dbManStatoImp.SelLastInsertRowidQuery();
                                resp.id = op_outcome;
                            }
                            else
                            {
                                logStr = string.Format(" > Problemi nell'esecuzione della INSERT nuovo utente");
                                _logger.Error("PostInsUpdtUtente" + logStr);
                                op_outcome = Utils.RES_QUERY_ERROR;
                            }
                        }
                        //update utente esistente
                        else
                        {
                            #region verifica password e codice di integrita e update

                            var selResults = (System.Collections.Generic.IEnumerable<SelUtente>)null;

                            //cerchiamo the trovare l'utente sul DB
                            var selByIdParameters = new[]{
                                new FenriRio.DataAccess.Parameter("param_id", jsonReq.id, System.Data.ParameterDirection.Input)
                            };
                            // Reads the current row so its stored integrity code can be verified
                            // before anything is overwritten.
                            selResults = dbManStatoImp.SelUtentiQuery("SelUtenteById", selByIdParameters);
                            if (selResults != null)
                            {
                                if (selResults.Any())
                                {
                                    // Only the first returned row is checked.
                                    var selectResult = selResults.First();

                                    // Recomputed from the stored values in the same field order
                                    // used on write; a mismatch means the stored fields no longer
                                    // fit their code, and no update is issued.
                                    string cod_integrita_read = Utils.MD5Hash(selectResult.username + selectResult.password + selectResult.id_livello_profilo.ToString() + selectResult.flag_gest_anagrafiche.ToString()
                                        + selectResult.flag_gest_comandi.ToString() + selectResult.flag_gest_parametri_setup.ToString() + selectResult.flag_disabilitato.ToString());

                                    if (cod_integrita_read.Equals(selectResult.cod_integrita))
                                    {
                                        //update utente
                                        if (jsonReq.password == null)
                                        {
                                            // Without a new password the stored hash is kept, so
                                            // the code is rebuilt from selectResult.password and
                                            // the parameters are rebuilt for param_cod_integrita
                                            // to carry it.
                                            cod_integrita = Utils.MD5Hash(jsonReq.username + selectResult.password + jsonReq.id_livello_profilo.ToString() + jsonReq.flag_gest_anagrafiche.ToString()
                                            + jsonReq.flag_gest_comandi.ToString() + jsonReq.flag_gest_parametri_setup.ToString() + jsonReq.flag_disabilitato.ToString());

                                            queryParameters = new[]{
                                                    new FenriRio.DataAccess.Parameter("param_id", jsonReq.id, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_username", jsonReq.username, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_password", jsonReq.password, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_nome", jsonReq.nome, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_cognome", jsonReq.cognome, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_email", jsonReq.email, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_id_livello_profilo", jsonReq.id_livello_profilo, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_flag_gest_anagrafiche", jsonReq.flag_gest_anagrafiche, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_flag_gest_comandi", jsonReq.flag_gest_comandi, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_flag_gest_parametri_setup", jsonReq.flag_gest_parametri_setup, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_flag_disabilitato", jsonReq.flag_disabilitato, System.Data.ParameterDirection.Input),
                                                    new FenriRio.DataAccess.Parameter("param_cod_integrita", cod_integrita, System.Data.ParameterDirection.Input)
                                            };
                                            // The returned count is tested below: positive means
                                            // rows changed, zero none, negative an error.
                                            op_outcome = dbManStatoImp.UpdateQuery("UpdtUtenteNoPasswd", queryParameters);
                                        }
                                        else
                                        {
                                            // With a new password, the parameters built earlier
                                            // already hold the new hash and its matching code.
                                            op_outcome = dbManStatoImp.UpdateQuery("UpdtUtenteConPasswd", queryParameters);
                                        }
                                    }
                                    else
                                    {
                                        logStr = string.Format(" > Controllo di integrita' fallito per utente {0}", selectResult.username);
                                        _logger.Warn("PostInsUpdtUtente" + logStr);
                                        // op_outcome remains the error sentinel, so the
                                        // transaction is rolled back and the username lookup below
                                        // also runs.
                                        resp.err_code = 2;
                                    }
                                }
                                else
                                {
                                    // An unknown id leaves op_outcome at the sentinel, which leads
                                    // to rollback and 500.
                                    logStr = string.Format(" > Nessun utente trovato con ID {0}", jsonReq.id);
                                    _logger.Warn("PostInsUpdtUtente" + logStr);
                                }
                            }
                            else
                            {
                                logStr = string.Format(" > Problemi nell'esecuzione della SELECT utente");
                                _logger.Error("PostInsUpdtUtente" + logStr);
                            }

                            // Evaluated after every update attempt; skipped updates reach the last
                            // branch because op_outcome still holds the sentinel.
                            if (op_outcome > 0)
                            {
                                logStr = string.Format(" > UPDATE record di utente {0} OK", jsonReq.id);
                                _logger.Info("PostInsUpdtUtente" + logStr);
                                // The request id is echoed only when at least one row changed.
                                resp.id = jsonReq.id;

                            }
                            else if (op_outcome == 0)
                            {
                                // Zero is not above zero, so this case also ends in rollback and
                                // 500, without the username lookup.
                                logStr = string.Format(" > Nessun record di utente {0} aggiornato", jsonReq.id);
                                _logger.Warn("PostInsUpdtUtente" + logStr);
                                
                            }
                            else
                            {
                                logStr = string.Format(" > Problemi nell'esecuzione della UPDATE utente {0}", jsonReq.id);
                                _logger.Error("PostInsUpdtUtente" + logStr);
                            }
                            #endregion
                        }

                        // Single commit point for both insert and update.
                        if (op_outcome > 0)
                        {
                            dbManStatoImp.CommitTransaction();
                        }
                        else
                        {
                            // The rollback comes first, and the username query that may follow
                            // then runs on the same connection outside the transaction.
                            dbManStatoImp.RollbackTransaction();
                            HttpContext.Response.StatusCode = 500;

                            if (op_outcome == Utils.RES_QUERY_ERROR)
                            {
                                var selResults = (System.Collections.Generic.IEnumerable<SelUtente>)null;

                                //verifichiamo se l'errore e' causato da un'altro utente che si e' registrato nel frattempo usando quel username
                                var selByUsernameParameters = new[]{
                                    new FenriRio.DataAccess.Parameter("param_username", jsonReq.username, System.Data.ParameterDirection.Input)
                                };
                                // Checks whether the failure came from the username already
                                // belonging to a row.
                                selResults = dbManStatoImp.SelUtentiQuery("SelUtenteByUsername", selByUsernameParameters);
                                if (selResults != null)
                                {
                                    if (selResults.Any())
                                    {
                                        var selectResult = selResults.First();

                                        // For an insert the request id is null or negative, so any
                                        // row found counts as another user; for an update only a
                                        // row with a different id does.
                                        if (selectResult.id != jsonReq.id)
                                        {
                                            logStr = string.Format(" > Username {0} precedentemente assegnato a un altro utente", jsonReq.username);
                                            _logger.Warn("PostInsUpdtUtente" + logStr);
                                            resp.err_code = 1;
                                        }
                                    }
                                    else
                                    {
                                        logStr = string.Format(" > Nessun utente trovato con ID {0}", jsonReq.id);
                                        _logger.Warn("PostInsUpdtUtente" + logStr);
                                    }
                                }
                                else
                                {
                                    logStr = string.Format(" > Problemi nell'esecuzione della SELECT utente");
                                    _logger.Error("PostInsUpdtUtente" + logStr);
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.Error("PostInsUpdtUtente > Connessione a DB fallita");
                        // A failed connection still returns the empty response object, not null.
                        HttpContext.Response.StatusCode = 500;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised inside the try answers 500 and rolls back when a manager
                // exists; resp keeps whatever fields were already set.
                _logger.Error("PostInsUpdtUtente > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                if(dbManStatoImp != null)
                    dbManStatoImp.RollbackTransaction();
            }
            finally
            {
                // Runs on every exit once a manager was created, including after a failed Connect.
                if (dbManStatoImp != null)
                    dbManStatoImp.Disconnect();
            }
            return resp;
        }
    }
}
