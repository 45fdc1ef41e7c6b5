/*
 * Returns command records for one device, identified by matricola_dispositivo, through a POST
 * endpoint. The handler validates the request, opens a DbManagerStatoImpianto connection and fills
 * in a default count when none is given. It then runs SelRtComandiByDisp with the device id and
 * the count as input parameters, and maps each SelRtComando row to an RtComando. Failures set 406
 * or 500 and return null, and the finally block disconnects whenever a manager was created.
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

using WebService.Models.WebClient.GetComandiByDisp;

namespace WebService.Controllers.WebClient
{
    /// <summary>
    /// The absolute method template overrides this prefix, so the endpoint is
    /// /api/web/GetComandiByDisp.
    /// </summary>
    [Route("/api/web/")]
    public class GetComandiByDispController : Controller
    {
        // Logger
        private static NLogLogger _logger = new NLogLogger("WebGetComandiByDispControllerLogger");

        // Costruttore
        public GetComandiByDispController()
        {
            String newLogString = "GetComandiByDispController";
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
        public GetComandiByDispResp PostGetComandiByDisp([FromBody]GetComandiByDispReq jsonReq)
        {
            IEnumerable<SelRtComando> rowsSetComandi = null;
            GetComandiByDispResp jsonResp = new GetComandiByDispResp();
            DbManagerStatoImpianto dbMng = null;

            String newLogString = "";
            try
            {
                // Log
                newLogString = String.Format(" > Ricevuta richiesta da IP {0}",
                    this.HttpContext.Features?.Get<IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug(nameof(PostGetComandiByDisp) + newLogString);

                // Only the device id is required; num_comandi may be absent because it is
                // defaulted after the connection opens.
                if (jsonReq == null || jsonReq.matricola_dispositivo == null)
                {
                    newLogString = String.Format(" > Errore in JSON ricevuto: {0}",
                        Utils.ObjectToJsonString(typeof(GetComandiByDispReq), jsonReq));
                    _logger.Error(nameof(PostGetComandiByDisp) + newLogString);
                    this.HttpContext.Response.StatusCode = 406; // Not Acceptable
                    jsonResp = null;
                }
                else
                {
                    // Log
                    newLogString = String.Format(" > JSON GetComandiByDispReq ricevuto: {0}",
                        Utils.ObjectToJsonString(typeof(GetComandiByDispReq), jsonReq));
                    _logger.Info(nameof(PostGetComandiByDisp) + newLogString);

                    // Connessione al DB per richiesta dati
                    dbMng = new DbManagerStatoImpianto();
                    if (dbMng.Connect())
                    {
                        // The list is created before the query so the response can carry an empty
                        // array when no rows come back.
                        List<RtComando> listComandi = new List<RtComando>();
                        
                        // Se non specificato, il numero di comandi da restituire è impostato a 10
                        if (jsonReq.num_comandi == null || jsonReq.num_comandi <= 0)
                        {
                            // A null or non-positive count becomes 10, so num_comandi 0 or -3
                            // queries for 10 while 25 is passed through unchanged. The value is
                            // written back into the request object after the request was logged,
                            // so the earlier Info entry shows the value the client sent.
                            jsonReq.num_comandi = 10;

                            // Log
                            newLogString = String.Format(" > Numero comandi da restituire non specificato, si utilizza il default:{0}", jsonReq.num_comandi);
                            _logger.Info(nameof(PostGetComandiByDisp) + newLogString);
                        }

                        Parameter[] spPars = new Parameter[2];
                        spPars[0] = new Parameter(
                            "param_matricola_dispositivo",
                            jsonReq.matricola_dispositivo,
                            System.Data.ParameterDirection.Input);


                        // The count sent here is the value after defaulting, never null or below
                        // 1.
                        spPars[1] = new Parameter(
                            "param_num_comandi",
                            jsonReq.num_comandi,
                            System.Data.ParameterDirection.Input);


                        // Esegue la query
                        rowsSetComandi = dbMng.SelRtComandiQuery(
                            "SelRtComandiByDisp", spPars);


                        // A null row set counts as a query failure and gives 500. An empty one
                        // gives status 200 with an empty comandi array and a warning naming the
                        // device.
                        if (rowsSetComandi != null)
                        {
                            if (rowsSetComandi.Any())
                            {
                                foreach (SelRtComando row in rowsSetComandi)
                                {
                                    // The trace line is a summary and leaves out param_1 to
                                    // param_5 and id_utente, which are still copied into the
                                    // response below.
                                    newLogString = String.Format(" > COMANDO: progr_comando={0}, matricola_dispositivo={1}, id_comando={2}, id_slave={3}, cod_esito={4}, ts_invio={5}, ts_ack={6}",
                                        row.progr_comando, row.matricola_dispositivo, row.id_comando, row.id_slave, row.cod_esito, row.ts_invio, row.ts_ack);
                                    _logger.Trace(nameof(PostGetComandiByDisp) + newLogString);


                                    RtComando cmd = new RtComando();

                                    cmd.progr_comando = row.progr_comando;
                                    cmd.matricola_dispositivo = row.matricola_dispositivo;
                                    cmd.id_comando = row.id_comando;
                                    cmd.id_slave = row.id_slave;
                                    cmd.param_1 = row.param_1;
                                    cmd.param_2 = row.param_2;
                                    cmd.param_3 = row.param_3;
                                    cmd.param_4 = row.param_4;
                                    cmd.param_5 = row.param_5;
                                    cmd.id_utente = row.id_utente;
                                    cmd.cod_esito = row.cod_esito;
                                    // Timestamps are copied only when Utils.IsValidDate accepts
                                    // them. Otherwise ts_invio and ts_ack keep the value a new
                                    // RtComando starts with, and the command still appears in the
                                    // response.
                                    if (Utils.IsValidDate(row.ts_invio)) { cmd.ts_invio = row.ts_invio; }
                                    if (Utils.IsValidDate(row.ts_ack)) { cmd.ts_ack = row.ts_ack; }

                                    listComandi.Add(cmd);
                                }
                            }
                            else
                            {
                                // Nessun record trovato
                                newLogString = String.Format(" > Nessun COMANDO trovato (dispositivo:{0})", jsonReq.matricola_dispositivo);
                                _logger.Warn(nameof(PostGetComandiByDisp) + newLogString);
                            }

                            // Assegna i COMANDI all'oggetto di risposta
                            jsonResp.comandi = listComandi.ToArray();
                        }
                        else
                        {
                            // Errore in esecuzione query
                            _logger.Error(nameof(PostGetComandiByDisp) + " > Errore in esecuzione query comandi");
                            this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                            jsonResp = null;
                        }
                    }
                    else
                    {
                        // Connessione a DB fallita
                        _logger.Error(nameof(PostGetComandiByDisp) + " > Connessione a DB fallita");
                        this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                        jsonResp = null;
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(nameof(PostGetComandiByDisp) + " > ECCEZIONE: " + exc);
                this.HttpContext.Response.StatusCode = 500; // Internal Server Error
                jsonResp = null;
            }
            finally
            {
                // This runs after success, failure and exceptions alike, so Disconnect is also
                // called when Connect returned false.
                if (dbMng != null)
                {
                    dbMng.Disconnect();
                }
            }

            // A null return means failure, and the status code already set, 406 or 500, tells the
            // client which kind.
            return jsonResp;
        }
    }
}
