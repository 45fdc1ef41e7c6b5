/*
 * Authenticates a web client user: the submitted password is MD5-hashed and matched with the
 * username in the database. The row's integrity code is then recomputed and compared before the
 * user's profile and permission flags are returned. A missing match or a disabled user yields a
 * response with no id; an integrity mismatch sets err_code 2. Database failures and exceptions
 * answer 500, and the connection is closed in finally.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core.Logging;
using System;
using System.Linq;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.Login;
using WebService.Utilities;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Prefix only; the rooted action template makes the endpoint /api/web/Login.
    /// </summary>
    [Route("/api/web/")]
    public class LoginController : Controller
    {
        /// <summary>
        /// Static, so a single logger serves every per-request controller instance.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebLoginControllerLogger");

        /// <summary>
        /// Costruttore
        /// </summary>
        public LoginController()
        {
            string methodName = "LoginController";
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
        /// API chiamata login da webapp
        /// </summary>
        /// <param name="jsonReq">JSON req login webapp</param>
        /// <returns>JSON login webapp</returns>
        [HttpPost("/api/web/[controller]")]
        public LoginResp PostLogin([FromBody] LoginReq jsonReq)
        {
            var selResults = (System.Collections.Generic.IEnumerable<SelUtente>)null;
            // Stays without id when no user matches or the user is disabled, returned with the
            // normal status code.
            LoginResp resp = new LoginResp();
            DbManagerStatoImpianto dbManStatoImp = null;
            string logStr = "";
            try
            {
                logStr = string.Format(" > Ricevuta richiesta da IP {0}", HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug("PostLogin" + logStr);

                // Both username and password are required here, whereas the insert/update endpoint
                // accepts a missing password.
                if ((jsonReq == null) || (jsonReq.username == null) || (jsonReq.password == null))
                {
                    // Cleared so the rejected request is logged without its password.
                    if (jsonReq != null)
                        jsonReq.password = null;
                    logStr = string.Format(" > Errore in JSON ricevuto: {0}", Utils.ObjectToJsonString(typeof(LoginReq), jsonReq));
                    _logger.Error("PostLogin" + logStr);
                    HttpContext.Response.StatusCode = 406;//Not Acceptable https://tools.ietf.org/html/rfc2616#page-66   www.restapitutorial.com/httpstatuscodes.html
                    resp = null;
                }
                else
                {
                    //convert md5 hash
                    jsonReq.password = Utils.MD5Hash(jsonReq.password);

                    // The hash is set aside while the request is serialized for the log and
                    // restored before the query uses it.
                    string password = jsonReq.password;
                    jsonReq.password = null;
                    logStr = string.Format(" > JSON LoginReq ricevuto: {0}", Utils.ObjectToJsonString(typeof(LoginReq), jsonReq));
                    jsonReq.password = password;
                    _logger.Info("PostLogin" + logStr);

                    dbManStatoImp = new DbManagerStatoImpianto();
                    if (dbManStatoImp.Connect())
                    {
                        // The comparison is made on the MD5 hash, the same form InsUpdtUtente
                        // stores in the password column.
                        var queryParameters = new[]{
                            new FenriRio.DataAccess.Parameter("param_username", jsonReq.username, System.Data.ParameterDirection.Input),
                            new FenriRio.DataAccess.Parameter("param_password", jsonReq.password, System.Data.ParameterDirection.Input)
                        };

                        // A null result signals a query failure; an empty sequence means no user
                        // matched.
                        selResults = dbManStatoImp.SelUtentiQuery("SelUtenteByUsernamePasswd", queryParameters);
                        if (selResults != null)
                        {
                            if (selResults.Any())
                            {
                                // Only the first matching row is used.
                                var selectResult = selResults.First();
                                // Logs the user's fields at trace level, leaving out the password
                                // hash.
                                logStr = string.Format(" > UTENTE: id={0}, email={1}, nome={2}, cognome={3}, id_livello_profilo={4}, flag_gest_anagrafiche={5}, flag_gest_comandi={6}, flag_gest_parametri_setup={7}, flag_disabilitato={8}",
                                    selectResult.id, selectResult.email, selectResult.nome, selectResult.cognome, selectResult.id_livello_profilo, selectResult.flag_gest_anagrafiche, selectResult.flag_gest_comandi, selectResult.flag_gest_parametri_setup, selectResult.flag_disabilitato);
                                _logger.Trace("PostLogin" + logStr);

                                //verifichiamo il codice di integrita                                
                                string cod_integrita = Utils.MD5Hash(selectResult.username + selectResult.password + selectResult.id_livello_profilo.ToString() + selectResult.flag_gest_anagrafiche.ToString() 
                                    + selectResult.flag_gest_comandi.ToString() + selectResult.flag_gest_parametri_setup.ToString() + selectResult.flag_disabilitato.ToString());
                                // Same concatenation order as when the row is written: username,
                                // stored hash, profile level, then the four flags; a row whose
                                // fields changed without recomputing the code fails here.
                                if (cod_integrita.Equals(selectResult.cod_integrita))
                                {
                                    // Only the exact value Utils.DB_FLAG_TRUE disables; any other
                                    // stored value counts as enabled.
                                    if (selectResult.flag_disabilitato != Utils.DB_FLAG_TRUE)
                                    {
                                        // Only identity and permission fields are copied; email
                                        // and the password hash are not returned.
                                        resp.id = selectResult.id;
                                        resp.nome = selectResult.nome;
                                        resp.cognome = selectResult.cognome;
                                        resp.id_livello_profilo = selectResult.id_livello_profilo;
                                        resp.flag_gest_anagrafiche = selectResult.flag_gest_anagrafiche;
                                        resp.flag_gest_comandi = selectResult.flag_gest_comandi;
                                        resp.flag_gest_parametri_setup = selectResult.flag_gest_parametri_setup;
                                    }
                                    else
                                    {
                                        logStr = string.Format(" > Utente {0} disabilitato", selectResult.username);
                                        _logger.Warn("PostLogin" + logStr);
                                    }
                                }
                                else
                                {
                                    logStr = string.Format(" > Controllo di integrita' fallito per utente {0}", selectResult.username);
                                    _logger.Warn("PostLogin" + logStr);
                                    // err_code 2 reports the integrity failure, and no user data
                                    // is returned.
                                    resp.err_code = 2;
                                }                                                                                               
                            }
                            else
                            {
                                logStr = string.Format(" > Non trovato utente corrispondente a username e password indicati");
                                _logger.Warn("PostLogin" + logStr);
                            }
                        }
                        else
                        {
                            _logger.Error("PostLogin > Errore in esecuzione query login utente");
                            // A query failure answers 500 but still returns the empty response,
                            // while a failed connection returns null.
                            HttpContext.Response.StatusCode = 500;
                        }
                    }
                    else
                    {
                        _logger.Error("PostLogin > Connessione a DB fallita");
                        HttpContext.Response.StatusCode = 500;
                        resp = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("PostLogin > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                // The body becomes null alongside the 500 status.
                resp = null;
            }
            finally
            {
                // Closes the connection on every exit once a manager was created, including after
                // a failed Connect.
                if (dbManStatoImp != null)
                    dbManStatoImp.Disconnect();
            }
            return resp;
        }
    }
}
