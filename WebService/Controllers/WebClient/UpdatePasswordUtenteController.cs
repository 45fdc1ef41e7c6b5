/*
 * Handles a web client's POST that changes a user's password after two checks. Both passwords are
 * replaced by their MD5 hashes first. The user is then loaded by id, and the stored hash must
 * equal the old one. An integrity code rebuilt from the user's fields must also equal the stored
 * cod_integrita. Only then does one UPDATE, inside a transaction, write the new password hash
 * together with a new integrity code computed from it. The response reports err_code 1 for a wrong
 * old password and 2 for an integrity mismatch; the HTTP status comes from a single
 * commit-or-rollback step driven by dbMgrRetCode.
 */
using Microsoft.AspNetCore.Mvc;

using System;
using System.Net;
using System.Data;
using System.Linq;

using FenriRio.DataAccess;
using FenriRio.Core.Logging;

using Newtonsoft.Json;

using WebService.Models.WebClient.UpdatePasswordUtente;
using WebService.DbManagement;
using WebService.Utilities;
using System.Collections.Generic;


namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class UpdatePasswordUtenteController : Controller
    {
        /// <summary>
        /// One static logger is shared by all controller instances.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebUpdatePasswordUtenteControllerLogger");


        public UpdatePasswordUtenteController()
        {
            string methodName = "UpdatePasswordUtenteController";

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
        /// Absolute route, so the endpoint is POST /api/web/UpdatePasswordUtente.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public UpdatePasswordUtenteResp PostUpdatePasswordUtente([FromBody]UpdatePasswordUtenteReq jsonReq)
        {
            // Created up front so the check branches can set err_code; it becomes null only when
            // validation fails.
            UpdatePasswordUtenteResp jsonResp = new UpdatePasswordUtenteResp();
            IEnumerable<DbManagement.SelectResults.SelUtente> resultUtenti = null;

            DbManagerStatoImpianto dbMgrStatoImpianto = null;
            
            string logMsg = "";
            // Set only by the UPDATE; every branch that skips the UPDATE leaves this initial value
            // for the final step.
            long dbMgrRetCode = Utils.RES_QUERY_ERROR;
            
            try
            {
                logMsg = String.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostUpdatePasswordUtente" + logMsg);

                if (
                    (jsonReq == null) ||
                    (!jsonReq.id.HasValue) ||
                    (jsonReq.password == null) ||
                    (jsonReq.nuova_password == null)
                )
                {
                    // Only the id is logged here, so neither password string from the request
                    // reaches the log; jsonReq?.id keeps a null request from throwing.
                    logMsg = String.Format(" > Errore in JSON ricevuto per utente con ID {0}", jsonReq?.id);
                    _logger.Error("PostUpdatePasswordUtente" + logMsg);
                    HttpContext.Response.StatusCode = (int)HttpStatusCode.NotAcceptable; // 406
                    jsonResp = null;
                }
                else
                {
                    // The plain-text fields are overwritten in place, so from here on both the
                    // comparison and the stored value work on hash strings.
                    jsonReq.password = WebService.Utilities.Utils.MD5Hash(jsonReq.password);
                    jsonReq.nuova_password = WebService.Utilities.Utils.MD5Hash(jsonReq.nuova_password);

                    logMsg = String.Format(" > JSON LoginReq ricevuto per utente con ID {0}", jsonReq.id);
                    _logger.Info("PostUpdatePasswordUtente" + logMsg);
                
                
                    dbMgrStatoImpianto = new DbManagerStatoImpianto();
                
                    if (dbMgrStatoImpianto.Connect())
                    {
                        // SELECT utente per ID
                        Parameter[] parametersUtent = new Parameter[] {
                            new Parameter("param_id", jsonReq.id, ParameterDirection.Input)
                        };

                        // The user row supplies the stored password hash and every field that goes
                        // into the integrity code.
                        resultUtenti = dbMgrStatoImpianto.SelUtentiQuery("SelUtenteById", parametersUtent);

                        if (resultUtenti != null)
                        {
                            if (resultUtenti.Any())
                            {
                                DbManagement.SelectResults.SelUtente resultUtente = resultUtenti.First();
                                // String.Equals is an ordinal, case-sensitive comparison, so the
                                // stored hash must use exactly the same text form as Utils.MD5Hash
                                // produces.
                                if (resultUtente.password.Equals(jsonReq.password))
                                {
                                    // Controllo integrita' dati utente
                                    string chkIntegrita = Utils.MD5Hash(resultUtente.username + resultUtente.password + resultUtente.id_livello_profilo.ToString()
                                                                        + resultUtente.flag_gest_anagrafiche.ToString() + resultUtente.flag_gest_comandi.ToString()
                                                                        + resultUtente.flag_gest_parametri_setup.ToString() + resultUtente.flag_disabilitato.ToString());
                                    // The expected code is the MD5 of username, password hash,
                                    // profile level and the four permission flags, each turned to
                                    // text with ToString() and joined in that order with no
                                    // separator. If any of these fields is changed in the database
                                    // without recomputing cod_integrita, the check fails and the
                                    // request ends with err_code 2.
                                    if (chkIntegrita.Equals(resultUtente.cod_integrita))
                                    { 
                                        // UPDATE password utente
                                        dbMgrStatoImpianto.BeginTransaction();

                                        // Built in exactly the same field order as the check above
                                        // but with the new password hash, so the next request for
                                        // this user passes the check; changing the order in one
                                        // place without the other breaks every later password
                                        // change.
                                        string newCodIntegrita = Utils.MD5Hash(resultUtente.username + jsonReq.nuova_password + resultUtente.id_livello_profilo.ToString()
                                                                        + resultUtente.flag_gest_anagrafiche.ToString() + resultUtente.flag_gest_comandi.ToString()
                                                                        + resultUtente.flag_gest_parametri_setup.ToString() + resultUtente.flag_disabilitato.ToString());

                                        // The row is selected by id, and the new hash and its
                                        // integrity code are written by the same UPDATE, so they
                                        // cannot get out of step.
                                        Parameter[] parameters = new Parameter[] {
                                            new Parameter("param_id", jsonReq.id, ParameterDirection.Input),
                                            new Parameter("param_password", jsonReq.nuova_password, ParameterDirection.Input),
                                            new Parameter("param_cod_integrita", newCodIntegrita, ParameterDirection.Input)
                                        };
                            
                                        // The returned row count is what decides commit versus
                                        // rollback below.
                                        dbMgrRetCode = dbMgrStatoImpianto.UpdateQuery("UpdtPasswordUtente", parameters);
                            
                                        if (dbMgrRetCode > 0)
                                        {
                                            logMsg = String.Format(" > UPDATE password di utente {0} OK", resultUtente.username);
                                            _logger.Info("PostUpdatePasswordUtente" + logMsg);
                                        }
                                        else if (dbMgrRetCode == 0)
                                        {
                                            logMsg = String.Format(" > Nessun record di utente {0} aggiornato", resultUtente.username);
                                            _logger.Warn("PostUpdatePasswordUtente" + logMsg);
                                        }
                                        else
                                        {
                                            logMsg = String.Format(" > Problemi nell'esecuzione della UPDATE password di utente {0}", resultUtente.username);
                                            _logger.Error("PostUpdatePasswordUtente" + logMsg);
                                        }
                                    }
                                    else
                                    { 
                                        logMsg = String.Format(" > Controllo di integrita' fallito per utente {0}", resultUtente.username);
                                        _logger.Warn("PostUpdatePasswordUtente" + logMsg);
                                        // No UPDATE runs, so dbMgrRetCode keeps its initial value;
                                        // the client tells this case apart from a wrong password
                                        // by err_code 2.
                                        jsonResp.err_code = 2;
                                    }
                                }
                                else
                                { 
                                    logMsg = String.Format(" > Errata vecchia password inviata per utente {0}", resultUtente.username);
                                    _logger.Warn("PostUpdatePasswordUtente" + logMsg);
                                    // The old password does not match; err_code 1 is set, and as
                                    // with the integrity failure no UPDATE runs.
                                    jsonResp.err_code = 1;
                                }
                            }
                            else
                            {
                                // An unknown id sets no err_code, so the client sees only the HTTP
                                // status from the final step.
                                logMsg = String.Format(" > Nessun utente trovato con ID {0}", jsonReq.id);
                                _logger.Warn("PostUpdatePasswordUtente" + logMsg);
                            }
                        }
                        else
                        {
                            logMsg = String.Format(" > Problemi nell'esecuzione della SELECT utente");
                            _logger.Error("PostUpdatePasswordUtente" + logMsg);
                        }
                        
                        // The only commit point: it is reached only when the UPDATE changed at
                        // least one row. Every other path in this block rolls back and answers
                        // 500, even when err_code explains the refusal.
                        if (dbMgrRetCode > 0)
                        {
                            dbMgrStatoImpianto.CommitTransaction();
                        }
                        else
                        {
                            dbMgrStatoImpianto.RollbackTransaction();

                            HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500
                        }
                    }
                    else
                    {
                        _logger.Error("PostUpdatePasswordUtente > Connessione a DB fallita");

                        HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500
                    }
                }
            }
            catch(Exception e)
            {
                // On an exception the response is still returned, with status 500, after any open
                // transaction is rolled back.
                _logger.Error("PostUpdatePasswordUtente > ECCEZIONE: " + e);
                
                HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError; // 500

                if (dbMgrStatoImpianto != null)
                {
                    dbMgrStatoImpianto.RollbackTransaction();
                }
            }
            finally
            { 
                // Always closes the connection once the manager has been created, whichever path
                // ran.
                if (dbMgrStatoImpianto != null)
                { 
                    dbMgrStatoImpianto.Disconnect();
                }
            }

            return jsonResp;
        }
    }
}
