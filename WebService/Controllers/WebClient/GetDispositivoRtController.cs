/*
 * Serves a POST endpoint that returns the live record of one device, identified by
 * matricola_dispositivo. After validating the request it opens a DbManagerStatoImpianto and leaves
 * the whole lookup to SelDispositivoRt, returning that result as it comes. Each failure path
 * leaves the result null and sets the status: 400 for a bad request, 500 for a failed connection,
 * a failed query or an exception.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WebService.DbManagement;
using FenriRio.DataAccess;
using Newtonsoft.Json;
using WebService.Models.WebClient.ClonaDispositivo;
using FenriRio.Core.Logging;

namespace WebService.Controllers.WebClient
{

    [Route("/api/web/")]
    public class GetDispositivoRtController : Controller
    {
        /// <summary>
        /// Static, so every request of this controller shares one logger.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebGetDispositivoRtControllerLogger");

        public GetDispositivoRtController() //costruttore
        {
            string tag = "GetDispositivoRtController";
            try
            {
                _logger.Trace($"{tag} > Costruttore");
            }
            catch (Exception e)
            {
                _logger.Error($"{tag} > ECCEZIONE: {e.ToString()}");
            }
        }

        [HttpPost("/api/web/[controller]")]
        public DispositivoRt PostGetDispositivoRt([FromBody] GetDispositivoRtReq req)
        {
            // Stays null on every failure path, so those responses carry only a status code and no
            // body.
            DispositivoRt response = null;
            DbManagerStatoImpianto _db = null!;

            try
            {
                _logger.Debug(nameof(PostGetDispositivoRt) + $" > Ricevuta richiesta da IP {HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress}");

                // An empty serial is rejected as well as a missing one, with 400 here instead of
                // the 406 used by the detail endpoint.
                if ((req == null) || string.IsNullOrEmpty(req.matricola_dispositivo))
                {
                    // Serializes the request as received; for a missing body this logs the JSON
                    // literal null.
                    _logger.Error(nameof(PostGetDispositivoRt) + $" > bad request:{JsonConvert.SerializeObject(req)}");
                    HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                }
                else
                {

                    _logger.Info(nameof(PostGetDispositivoRt) + $" > matricola_dispositivo:{req.matricola_dispositivo}");

                    _db = new DbManagerStatoImpianto();
                    if (_db.Connect())
                    {

                        //parametri della query
                        Parameter[] ps = {
                                                new Parameter("param_matricola_dispositivo", req.matricola_dispositivo, System.Data.ParameterDirection.Input)
                                            };

                        // The database manager builds the DispositivoRt itself; a null return is
                        // read as a failed query.
                        response = _db.SelDispositivoRt(ps);
                        if (response == null)
                        {
                            _logger.Error(nameof(PostGetDispositivoRt) + $" > Errore in esecuzione query");
                            HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        }
                        else
                        {
                            _logger.Info(nameof(PostGetDispositivoRt) + $" > Operazione riuscita con successo");
                            // The full object is serialized only into the trace log, while the
                            // info line just confirms success.
                            _logger.Trace($"{nameof(PostGetDispositivoRt)} > " + JsonConvert.SerializeObject(response));
                        }
                    }
                    else
                    {

                        _logger.Error(nameof(PostGetDispositivoRt) + $" > Connessione a DB fallita");
                        HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception detail goes only to the log; the client sees a bare 500.
                _logger.Error(nameof(PostGetDispositivoRt) + $" > ECCEZIONE: " + e.ToString());
                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
            }
            finally
            {
                // Runs on every path; _db is still null when validation fails.
                _db?.Disconnect();
            }
            return response;
        }
    }
}
