using System;
using Microsoft.AspNetCore.Mvc;
using WebService.Models.WebClient;
using WebService.Models.WebClient.GetVersioneDb;
using FenriRio.Core.Logging;
using WebService.Utilities;
using Microsoft.AspNetCore.Http.Features;
using WebService.DbManagement;
using System.Collections.Generic;
using WebService.DbManagement.SelectResults;
using System.Linq;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// Serves the setup database version to the web client. The action route begins with "/", so
    /// ASP.NET Core uses it as is and ignores the class-level prefix.
    /// </summary>
    [Route("/api/web/")]
    public class GetVersioneDbController : Controller
    {
        #region Variabili di classe
        /// <summary>
        /// Static, so every per-request controller instance shares one logger.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetVersioneDbControllerLogger");
        #endregion Variabili di classe

        #region Proprietà di classe
        #endregion Proprietà di classe

        /// <summary>
        /// Questo e' il costruttore di default 
        /// </summary>
        public GetVersioneDbController()
        {
            string debugName = nameof(GetVersioneDbController);
            try
            {
                _logger.Trace(debugName + " > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error(debugName + " > ECCEZIONE: " + ex);
            }

            }

        // Gestione richiesta HTTP POST
        // Esempio di richiesta ($ curl -X POST http://localhost:8090/api/web/GetVersioneDb)
        // Esempio di risposta: {"descrizione":"Prima versione DALVERIA_Setup","ts":"2022-06-09T15:15:00","versione_db":"01.00.00.00"}

        /// <summary>
        /// Gestione richiesta HTTP POST 
        /// </summary>
        /// <returns></returns>
        [HttpPost("/api/web/[controller]")]
        public GetVersioneDbResp PostGetVersioneDb()
        {
            IEnumerable<SelVersioneDb> selVersioniDbResult = null;
            // Starts empty. With zero rows or a failed query the client still gets this object;
            // only a connection failure or an exception returns null.
            GetVersioneDbResp versioneDbResp = new GetVersioneDbResp();
            DbManagerSetup lDbInterface = null;
            string debugMessage = "";

            try
            {
                // Salva in log l'indirizzo IP remoto che ha effettuato la richiesta HTTP
                debugMessage = $" > Ricevuta richiesta da IP {(HttpContext.Features.Get<IHttpConnectionFeature>())?.RemoteIpAddress}";
                _logger.Debug(nameof(PostGetVersioneDb) + debugMessage);

                // Crea l'oggetto di accesso al DB
                lDbInterface = new DbManagerSetup();

                // Se riesce a connettersi al database
                if (lDbInterface.Connect() == true)
                {
                    // Esegue la stored procedure SelVersioneSetupDb che restituisce l'elenco delle versioni del DB
                    selVersioniDbResult = lDbInterface.SelVersioniDb("SelVersioneSetupDb");


                    // A null result means the stored procedure failed. The status becomes 500, but
                    // the empty response object is still returned.
                    if (selVersioniDbResult != null)
                    {
                        // Se la stored procedure ha restituito almeno un elemento
                        if (selVersioniDbResult.Any())
                        {
                            // Version of the row picked so far; null before the first row.
                            string previous_version_db = null;
                            // Preleva versioni del DB
                            foreach (SelVersioneDb version in selVersioniDbResult)
                            {
                                // Mostra il risultato della stored procedure
                                debugMessage = $" > VERSIONE DATABASE SETUP: versione_db={version.versione_db}, ts={version.ts}, descrizione={version.descrizione}";
                                _logger.Trace(nameof(PostGetVersioneDb) + debugMessage);

                                // Tiene la versione piu' recente del DB come versione attuale
                                if (!Utils.IsVersionEqualOrGreater(previous_version_db, version.versione_db))
                                {
                                    // A row replaces the pick only when
                                    // IsVersionEqualOrGreater(pick, row) returns false. The
                                    // response fields then come from that row, except ts.
                                    previous_version_db = version.versione_db;
                                    versioneDbResp.versione_db = version.versione_db;
                                    // An invalid ts is skipped. The response may then keep the ts
                                    // of an earlier pick, or none, while versione_db and
                                    // descrizione come from the new row.
                                    if (Utils.IsValidDate(version.ts))
                                        versioneDbResp.ts = version.ts;
                                    versioneDbResp.descrizione = version.descrizione;
                                }
                            }
                        }
                        else
                        {
                            debugMessage = $" > Non trovato alcun record di versione DB";
                            _logger.Warn(nameof(PostGetVersioneDb) + debugMessage);
                        }
                    }
                    else
                    {
                        _logger.Error(nameof(PostGetVersioneDb) + " > Errore in esecuzione query di recupero versioni DB");
                        HttpContext.Response.StatusCode = 500;
                    }
                }
                // Se non riesce a connettersi al database
                else
                {
                    _logger.Error(nameof(PostGetVersioneDb) + " > Connessione a DB fallita");
                    HttpContext.Response.StatusCode = 500;
                    // A connection failure answers 500 with no body.
                    versioneDbResp = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(nameof(PostGetVersioneDb) + " > ECCEZIONE: " + ex);
                HttpContext.Response.StatusCode = 500;
                versioneDbResp = null;
            }
            finally
            {
                // Se esiste l'oggetto di interfacciamento al DB, chiude la connessione
                if (lDbInterface != null)
                    lDbInterface.Disconnect();
            }

            // By this point the finally block has called Disconnect on every path, exceptions
            // included.
            return versioneDbResp;

        }
    }
}
