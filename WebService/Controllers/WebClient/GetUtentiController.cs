/*
 * Answers POST /api/web/GetUtenti with the users of one profile level, read from the plant-state
 * database, and marks each user with whether its stored integrity code still matches its data. The
 * request body is checked first. A DbManagerStatoImpianto connection then runs the SelUtenti
 * stored procedure with the requested level, and each returned row is copied field by field into a
 * response Utente. Failures are reported through the status code: 406 for a bad body, and 500 for
 * a failed connection, a failed query or any exception, each with a null result. The connection is
 * opened for each request and closed in the finally block, so every path after its creation
 * releases it.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using WebService.Models.WebClient;
using WebService.Models.WebClient.GetUtenti;
using FenriRio.Core.Logging;
using WebService.Utilities;
using Microsoft.AspNetCore.Http.Features;
using WebService.DbManagement;
using FenriRio.DataAccess;
using WebService.DbManagement.SelectResults;
using System.Collections.Generic;
using System.Linq;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetUtentiController : Controller
    {
        #region Variabili di classe
        /// <summary>
        /// Static, so one logger is shared by every instance of this controller, while MVC builds a
        /// new controller for each request and the constructor trace fires each time.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetUtentiControllerLogger");
        #endregion Variabili di classe

        #region Proprietà di classe

        #endregion Proprietà di classe

        /// <summary>
        /// Questo e' il costruttore di default 
        /// </summary>
        public GetUtentiController()
        {
            string debugName = nameof(GetUtentiController);
            // Only the trace call is guarded; a logging failure is reported through the same
            // logger instead of stopping construction.
            try
            {
                _logger.Trace(debugName + " > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error(debugName + " > ECCEZIONE: " + ex);
            }
        }

        // Gestione richiesta HTTP POST : 
        // Esempio di richiesta ($ curl -d "@jsonReq.txt" -X POST http://localhost:8090/api/web/GetUtenti):
        // Esempio di risposta: {"utenti":[{"flag_gest_anagrafiche":0,"flag_gest_comandi":1,"id":2,"id_livello_profilo":2, ...}]}

        /// <summary>
        /// Gestione richiesta HTTP POST 
        /// </summary>
        /// <param name="jsonReq"></param>
        /// <returns></returns>
        [HttpPost("/api/web/[controller]")]
        public WebService.Models.WebClient.GetUtenti.GetUtentiResp PostGetUtenti([FromBody]WebService.Models.WebClient.GetUtenti.GetUtentiReq jsonReq)
        {
            // Stays null until the stored procedure runs; after the call, null marks a failed
            // query and an empty sequence marks no matching users.
            IEnumerable<SelUtente> selUtentiResult = null;
            // Created up front but returned only on success; every failure path returns null
            // instead.
            GetUtentiResp utentiResp = new GetUtentiResp();
            // Declared outside the try so the finally block can reach it; it is still null on the
            // 406 path, where no connection is made.
            DbManagerStatoImpianto lDbInterface = null;
            string debugMessage = "";

            try
            {
                // Salva in log l'indirizzo IP remoto che ha effettuato la richiesta HTTP
                debugMessage = $" > Ricevuta richiesta da IP {(HttpContext.Features.Get<IHttpConnectionFeature>())?.RemoteIpAddress}";
                _logger.Debug(nameof(PostGetUtenti) + debugMessage);

                // Controlla se la richiesta ha un JSON valido, altrimenti restituisce errore
                if (jsonReq == null || jsonReq.id_livello_profilo == null)
                {
                    // The rejected body is serialized into the log so the missing field can be
                    // seen; a body that is absent or does not bind arrives here as null.
                    debugMessage = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(GetUtentiReq), jsonReq)}";
                    _logger.Error(nameof(PostGetUtenti) + debugMessage);
                    // The status is set before returning null, so the client sees 406 instead of
                    // 200.
                    HttpContext.Response.StatusCode = 406;
                    return null;
                }
                // Altrimenti salva in log le informazioni ricevute
                else
                {
                    debugMessage = $" > JSON GetUtentiReq ricevuto: {Utils.ObjectToJsonString(typeof(GetUtentiReq), jsonReq)}";
                    _logger.Info(nameof(PostGetUtenti) + debugMessage);
                }

                // Crea l'oggetto di accesso al DB
                lDbInterface = new DbManagerStatoImpianto();

                // Se riesce a connettersi al database
                if (lDbInterface.Connect() == true)
                {
                    // Inizializzazione parametri da passare alla stored procedure
                    Parameter[] parameters =
                     {
                        new Parameter("param_id_livello_profilo", jsonReq.id_livello_profilo, System.Data.ParameterDirection.Input)
                    };

                    // Esecuzione stored procedure SelUtenti
                    selUtentiResult = lDbInterface.SelUtentiQuery("SelUtenti", parameters);

                    // Filled only in the success branch; an empty procedure result still gives a
                    // non-null, empty utenti array in the response.
                    List<Utente> utenti = new List<Utente>();

                    // Se la query e' andata a buon fine
                    if (selUtentiResult != null)
                    {
                        // Se la stored procedure ha restituito almeno un elemento
                        if (selUtentiResult.Any())
                        {
                            // Preleva e mostra il risultato della stored procedure
                            foreach (SelUtente utente in selUtentiResult)
                            {
                                // The trace lists the public fields only; the stored password and
                                // cod_integrita are not written to the log, although the password
                                // does enter the hash below.
                                debugMessage = $" > UTENTE: id={utente.id}, username={utente.username}, nome={utente.nome}, cognome={utente.cognome}, " +
                                    $"email={utente.email}, id_livello_profilo={utente.id_livello_profilo}, flag_gest_anagrafiche={utente.flag_gest_anagrafiche}, " +
                                    $"flag_gest_comandi={utente.flag_gest_comandi}, flag_gest_parametri_setup={utente.flag_gest_parametri_setup}, " +
                                    $"flag_disabilitato={utente.flag_disabilitato}";
                                _logger.Trace(nameof(PostGetUtenti) + debugMessage);

                                // Only identity, level and permission fields are copied; password
                                // and cod_integrita never reach the response.
                                Utente utenteResp = new Utente();
                                utenteResp.id = utente.id;
                                utenteResp.username = utente.username;
                                utenteResp.nome = utente.nome;
                                utenteResp.cognome = utente.cognome;
                                utenteResp.email = utente.email;
                                utenteResp.id_livello_profilo = utente.id_livello_profilo;
                                utenteResp.flag_gest_anagrafiche = utente.flag_gest_anagrafiche;
                                utenteResp.flag_gest_comandi = utente.flag_gest_comandi;
                                utenteResp.flag_gest_parametri_setup = utente.flag_gest_parametri_setup;
                                utenteResp.flag_disabilitato = utente.flag_disabilitato;

                                // Controllo di integrità dati
                                string integrita = Utils.MD5Hash(utente.username + utente.password + utente.id_livello_profilo.ToString() +
                                    utente.flag_gest_anagrafiche.ToString() + utente.flag_gest_comandi.ToString() + utente.flag_gest_parametri_setup.ToString() +
                                    utente.flag_disabilitato.ToString());
                                // Se l'integrità è stata rispettata, mette l'apposito flag
                                if (integrita.Equals(utente.cod_integrita))
                                {
                                    // The expected code is Utils.MD5Hash of username, password,
                                    // level and the four flags, joined as strings in that fixed
                                    // order; for example username "ab", password "x", level 2 and
                                    // flags 0,1,0,0 give the input "abx20100". Equals is ordinal
                                    // and case-sensitive, so the stored cod_integrita must match
                                    // the returned string character for character.
                                    utenteResp.flag_integrita_dati = Utils.JSON_FIELD_FLAG_TRUE;
                                }
                                // Se l'integrità non è stata rispettata, mette l'apposito flag
                                else
                                {
                                    // A mismatch does not drop the user: the user is still
                                    // returned with the false flag, and a warning names the
                                    // username.
                                    debugMessage = $" > Controllo di integrita' fallito per utente {utente.username}";
                                    _logger.Warn(nameof(PostGetUtenti) + debugMessage);
                                    utenteResp.flag_integrita_dati = Utils.JSON_FIELD_FLAG_FALSE;
                                }

                                utenti.Add(utenteResp);

                            }
                        }
                        else
                        {
                            // No rows is not an error: the response still carries an empty array
                            // with the default status.
                            debugMessage = $" > Nessun UTENTE trovato";
                            _logger.Warn(nameof(PostGetUtenti) + debugMessage);
                        }

                        utentiResp.utenti = utenti.ToArray();

                    }
                    else
                    {
                        _logger.Error(nameof(PostGetUtenti) + " > Errore in esecuzione query");
                        // A null result from SelUtentiQuery ends the request with 500 and no list,
                        // separately from the empty-result case.
                        HttpContext.Response.StatusCode = 500;
                        return null;
                    }
                }
                // Se non riesce a connettersi al database
                else
                {
                    // Connect returning false ends the request with 500, and the finally block
                    // still calls Disconnect because the DB object exists.
                    _logger.Error(nameof(PostGetUtenti) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from serialization, the procedure call or the hash, ends
                // here with 500 and null; the finally block then closes the connection if one was
                // created.
                _logger.Error(nameof(PostGetUtenti) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                return null;
            }
            finally
            {
                // Se esiste l'oggetto di interfacciamento al DB, chiude la connessione
                if (lDbInterface != null)
                    lDbInterface.Disconnect();
            }

            // Reached only when the connection and the query succeeded, with utenti set to a
            // possibly empty array.
            return utentiResp;


        }

    }
}
