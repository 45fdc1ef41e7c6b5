/*
 * Returns the rows of the stored query SelConfigurazioni as configuration records, through a POST
 * endpoint that takes no request body. The handler opens a DbManagerStatoImpianto connection, runs
 * the query with no parameters, and copies each SelConfigurazione row field by field into an
 * InfoConfigurazione. A null row set or a failed connection gives 500 and a null response, while
 * an empty row set gives an empty configurazioni array with status 200. The finally block
 * disconnects whenever a manager was created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;

using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Utilities;

using WebService.Models.WebClient.GetConfigurazioni;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// The absolute method template overrides this prefix, so the endpoint is
    /// /api/web/GetConfigurazioni. There is no input to validate, so the handler goes straight to
    /// the database.
    /// </summary>
    [Route("/api/web/")]
    public class GetConfigurazioniController : Controller
    {
        // Logger
        private static NLogLogger _logger = new NLogLogger("WebGetConfigurazioniControllerLogger");

        // Costruttore
        public GetConfigurazioniController()
        {
            String newLogString = "GetConfigurazioniController";
            try
            {
                _logger.Trace(newLogString + " > Costruttore");
            }
            catch (Exception exc)
            {
                _logger.Error(newLogString + " > ECCEZIONE: " + exc);
            }
        }

        // POST
        [HttpPost("/api/web/[controller]")]
        public GetConfigurazioniResp PostGetConfigurazioni()
        {
            IEnumerable<SelConfigurazione> rowsSetConfigurazioni = null;
            GetConfigurazioniResp jsonResp = new GetConfigurazioniResp();
            // Declared outside the try so the finally block can reach it. It stays null if
            // construction throws, and then no disconnect is attempted.
            DbManagerStatoImpianto dbMng = null;

            String newLogString = "";
            try
            {
                // Log
                newLogString = String.Format(" > Ricevuta richiesta da IP {0}",
                    this.HttpContext.Features?.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetConfigurazioni) + newLogString);

                // Connessione al DB per richiesta dati
                dbMng = new DbManagerStatoImpianto();
                if (dbMng.Connect())
                {
                    // Esegue la query
                    rowsSetConfigurazioni = dbMng.SelConfigurazioniQuery("SelConfigurazioni", null);

                    // The list is created before the query so an empty row set still produces an
                    // empty array rather than a null field.
                    List<InfoConfigurazione> listInfoConfig = new List<InfoConfigurazione>();
                    // A null row set counts as a query failure and gives 500, and an empty one is
                    // logged as a warning but still returns 200.
                    if (rowsSetConfigurazioni != null)
                    {
                        if (rowsSetConfigurazioni.Any())
                        {
                            foreach (SelConfigurazione row in rowsSetConfigurazioni)
                            {
                                // The trace line records only id, nome and tipo_dispositivo, while
                                // the response carries every field copied below.
                                newLogString = String.Format(" > Configurazione: id={0}, nome={1}, tipo_dispositivo={2}",
                                    row.id, row.nome, row.tipo_dispositivo);
                                _logger.Trace(nameof(PostGetConfigurazioni) + newLogString);
                                
                                InfoConfigurazione config = new InfoConfigurazione();


                                // All eleven fields are copied unchanged, json_configurazione
                                // included, and no row is filtered or checked on the way.
                                config.id = row.id;
                                config.nome = row.nome;
                                config.descrizione = row.descrizione;
                                config.tipo_dispositivo = row.tipo_dispositivo;
                                config.sottotipo_dispositivo = row.sottotipo_dispositivo;
                                config.firmware = row.firmware;
                                config.ts_creazione = row.ts_creazione;
                                config.id_utente_creazione = row.id_utente_creazione;
                                config.ts_ultimo_aggiornamento = row.ts_ultimo_aggiornamento;
                                config.id_utente_ultimo_aggiornamento = row.id_utente_ultimo_aggiornamento;
                                config.json_configurazione = row.json_configurazione;



                                listInfoConfig.Add(config);
                            }
                        }
                        else
                        {
                            // Nessun record trovato
                            newLogString = String.Format(" > Nessuna CONFIGURAZIONE trovata");
                            _logger.Warn(nameof(PostGetConfigurazioni) + newLogString);
                        }

                        // Assegna la CONFIGURAZIONE all'oggetto di risposta
                        jsonResp.configurazioni = listInfoConfig.ToArray();
                    }
                    else
                    {
                        // Errore in esecuzione query
                        _logger.Error(nameof(PostGetConfigurazioni) + " > Errore in esecuzione query");
                        this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                        jsonResp = null;
                    }
                }
                else
                {
                    // Connessione a DB fallita
                    _logger.Error(nameof(PostGetConfigurazioni) + " > Connessione a DB fallita");
                    this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                    jsonResp = null;
                }
            }
            catch (Exception exc)
            {
                _logger.Error(nameof(PostGetConfigurazioni) + " > ECCEZIONE: " + exc);
                this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                jsonResp = null;
            }
            finally
            {
                // This runs on success, failure and exceptions alike, so Disconnect is also called
                // when Connect returned false.
                if (dbMng != null)
                {
                    dbMng.Disconnect();
                }
            }

            // A null return means failure, and the 500 status set earlier is what tells the
            // client.
            return jsonResp;
        }
    }
}
