/*
 * Serves a POST endpoint that returns the real-time and setup values of every parameter for one
 * slave of one device. After checking that the body carries a device serial and a slave id, the
 * action opens a DbManagerStatoImpianto connection. It runs SelRtParametriSetupByDispSlave with
 * those two values as input parameters and maps each row to an RtParametroSetup, copying a
 * timestamp only when Utils.IsValidDate accepts it. An empty result is logged as a warning but
 * still returns an empty array. Bad input gives 406; a failed connection, a null query result or
 * an exception gives 500 with a null body.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using FenriRio.Core.Logging;
using WebService.Models.WebClient.GetParametriSetupByDispSlave;
using WebService.DbManagement;
using System.Collections.Generic;
using WebService.DbManagement.SelectResults;
using FenriRio.DataAccess;
using WebService.Utilities;
using System.Data;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class GetParametriSetupByDispSlaveController : Controller
    {
        // ADD LOGGER
        private static NLogLogger _logger = new NLogLogger("WebGetParametriSetupByDispSlaveControllerLogger");

        public GetParametriSetupByDispSlaveController()
        {
            var EVENTO = "GetParametriSetupByDispSlaveController";
            try
            {
                _logger.Trace($"{EVENTO}" + $" > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error($"{EVENTO}" + $" > ECCEZIONE: " + ex);
            }
        }
        /// <summary>
        /// Absolute template, so the action answers POST /api/web/GetParametriSetupByDispSlave
        /// whatever the class-level route says.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public GetParametriSetupByDispSlaveResp PostGetParametriSetupByDispSlave([FromBody]GetParametriSetupByDispSlaveReq jsonReq)
        {
            IEnumerable<SelRtParametroSetup> rtParams = null;
            // Created up front, so the success path only has to fill parametri; every failure
            // branch replaces it with null.
            GetParametriSetupByDispSlaveResp response = new GetParametriSetupByDispSlaveResp();
            DbManagerStatoImpianto db = null;
            string msg = "";

            try
            {
                msg = string.Format(" > Ricevuta richiesta da IP {0}", this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress);
                _logger.Debug($"PostGetParametriSetupByDispSlave{msg}");

                // All three checks must pass before any database work, and id_slave is nullable so
                // it must hold a value. This return happens before db is assigned, so the finally
                // block finds db null and does nothing.
                if (jsonReq == null || jsonReq.matricola_dispositivo == null || !jsonReq.id_slave.HasValue)
                {
                    msg = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(GetParametriSetupByDispSlaveReq), jsonReq)}";
                    _logger.Error($"PostGetParametriSetupByDispSlave{msg}");
                    this.HttpContext.Response.StatusCode = 406;
                    response = null;
                    return response;
                }
                msg = $" > JSON GetParametriSetupByDispSlaveReq ricevuto: {Utils.ObjectToJsonString(typeof(GetParametriSetupByDispSlaveReq), jsonReq)}";
                _logger.Info($"PostGetParametriSetupByDispSlave{msg}");

                db = new DbManagerStatoImpianto();
                // A false return from Connect, not an exception, marks a failed connection. It is
                // handled in the else branch with 500.
                if (db.Connect())
                {
                    List<RtParametroSetup> listRtParametriSetup = new List<RtParametroSetup>();

                    // Both values go in as input-only parameters, serial first and slave second in
                    // pars, with id_slave passed as the nullable value already checked to hold a
                    // value.
                    Parameter par1 = new Parameter("param_matricola_dispositivo", jsonReq.matricola_dispositivo, ParameterDirection.Input);
                    Parameter par2 = new Parameter("param_id_slave", jsonReq.id_slave, ParameterDirection.Input);

                    Parameter[] pars = new Parameter[] { par1, par2 };
                    rtParams = db.SelRtParametriSetupQuery("SelRtParametriSetupByDispSlave", pars);
                    // Null marks a failed query and gives 500. A non-null but empty sequence is a
                    // valid answer with no parameters.
                    if (rtParams != null)
                    {
                        // preparo risposta a web client
                        if (rtParams.Any())
                        {
                            foreach (var item in rtParams)
                            {
                                msg = $" > PARAMETRO SETUP: matricola_dispositivo={item.matricola_dispositivo}, id_slave={item.id_slave}, id_parametro={item.id_parametro}, valore_parametro={item.valore_parametro}, ts_ricezione={item.ts_ricezione}, valore_setup={item.valore_setup}, ts_setup={item.ts_setup}";
                                _logger.Trace($"PostGetParametriSetupByDispSlave{msg}");

                                RtParametroSetup os = new RtParametroSetup();
                                os.id_parametro = item.id_parametro;
                                os.valore_parametro = item.valore_parametro;
                                // A timestamp that Utils.IsValidDate rejects is not copied, so
                                // that field keeps whatever default RtParametroSetup gives it.
                                // valore_parametro and valore_setup are copied without any check.
                                if (Utils.IsValidDate(item.ts_ricezione))
                                    os.ts_ricezione = item.ts_ricezione;
                                os.valore_setup = item.valore_setup;
                                if (Utils.IsValidDate(item.ts_setup))
                                    os.ts_setup = item.ts_setup;

                                listRtParametriSetup.Add(os);
                            }
                        }
                        else
                        {
                            // No rows is not treated as an error. Only a warning is logged, and
                            // the response still goes out with an empty parametri array and the
                            // default status.
                            msg = $" > Nessun PARAMETRO SETUP trovato (dispositivo:{jsonReq.matricola_dispositivo} - slave:{jsonReq.id_slave})";
                            _logger.Warn($"PostGetParametriSetupByDispSlave{msg}");
                        }
                        response.parametri = listRtParametriSetup.ToArray();
                    }
                    else
                    {
                        _logger.Error($"PostGetParametriSetupByDispSlave > Errore in esecuzione query parametri setup");
                        this.HttpContext.Response.StatusCode = 500;
                        response = null;
                    }
                }
                else
                {
                    _logger.Error($"PostGetParametriSetupByDispSlave > Connessione a DB fallita");
                    this.HttpContext.Response.StatusCode = 500;
                    response = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"PostGetParametriSetupByDispSlave > ECCEZIONE: " + ex);
                this.HttpContext.Response.StatusCode = 500;
                response = null;
            }
            finally
            {
                // Releases the connection on every exit after it was created, including exceptions
                // thrown while mapping rows.
                if (db != null)
                    db.Disconnect();
            }
            return response;
        }
    }
}
