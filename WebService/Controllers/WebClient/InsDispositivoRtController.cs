/*
 * Registers a device by serial number over a POST to /api/web/InsDispositivoRt. It rejects null
 * input, then looks up any existing device with the same matricola. Depending on that device's
 * disconnected flag and the forceInsert option, it either refuses the request or inserts the
 * device inside a transaction on a DbManagerStatoImpianto connection. Each outcome is returned as
 * an IActionResult status, and the finally block closes the connection whatever path is taken.
 */
using System;
using System.Linq;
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
using WebService.DbManagement.SelectResults;

using WebService.Models.WebClient.ClonaDispositivo;

namespace WebService.Controllers.WebClient
{
    [Route("/api/web/")]
    public class InsDispositivoRtController : Controller
    {
        /// <summary>
        /// Static, so one logger instance is shared by every controller instance and every request.
        /// </summary>
        private static NLogLogger _logger = new NLogLogger("WebInsDispositivoRtController");

        public InsDispositivoRtController()
        {
            string nameMethod = "InsDispositivoRtController";
            try
            {
                _logger.Trace(nameMethod + " > Costruttore");
            }
            catch (Exception ex)
            {
                _logger.Error(nameMethod + " > ECCEZIONE: " + ex);
            }
        }

        /// <summary>
        /// The absolute template replaces [controller] with the class name minus its Controller
        /// suffix, which gives /api/web/InsDispositivoRt.
        /// </summary>
        [HttpPost("/api/web/[controller]")]
        public IActionResult PostInsDispositivoRt([FromBody]InsDispositivoRtReq req)
        {
            IActionResult ret = null;
            // Either duplicate check clears this flag; the insert is then skipped and the
            // BadRequest already stored in ret is returned.
            bool proseguiElaborazione = true;
            DbManagerStatoImpianto db = null;
            try
            {
                _logger.Debug("PostInsDispositivoRt" +
                              $" > Ricevuta richiesta da IP {this.HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress}");

                // Both the wrapper and its dispositivo are required, because the lookup below
                // reads req.dispositivo.Dispositivo.matricola_dispositivo.
                if (req == null || req.dispositivo == null)
                {
                    _logger.Error($"PostInsDispositivoRt > bad request:null");
                    ret = BadRequest();
                    return ret;
                }

                _logger.Info($"PostInsDispositivoRt > dispositivo:{Newtonsoft.Json.JsonConvert.SerializeObject(req.dispositivo)}");

                db = new DbManagerStatoImpianto();
                bool result = false;

                if (db.Connect())
                {
                    Parameter[] parameters =
                    {
                        new Parameter("param_matricola_dispositivo", req.dispositivo.Dispositivo.matricola_dispositivo, System.Data.ParameterDirection.Input)
                    };

                    // Only the first row matched by serial number is used; a null result list or
                    // an empty one leaves disp null, and the code goes straight to the insert.
                    SelDispositivo disp = db.SelDispositiviQuery("SelDispositivoByMatricola", parameters)?.FirstOrDefault();

                    if (disp != null)
					{ 
						// Example: an existing device flagged as disconnected is refused with
						// "DispExists" unless forceInsert is true, in which case processing goes
						// on and the insert is attempted for the same serial.
						if (disp.flag_disconnesso == Utils.DB_FLAG_TRUE && !req.forceInsert)
						{
							_logger.Error($"PostInsDispositivoRt > bad request: matricola:{req.dispositivo.Dispositivo.matricola_dispositivo}" +
								$"  già presente nel database e flag_disconnesso == 1 && ForceInsert==false" );
							ret = this.BadRequest("DispExists"); //dispositivo già presente
							proseguiElaborazione = false;
						}
						else if (disp.flag_disconnesso == Utils.DB_FLAG_FALSE)
						{
							_logger.Error($"PostInsDispositivoRt > bad request: matricola:{req.dispositivo.Dispositivo.matricola_dispositivo}" +
								$"  già presente nel database e flag_disconnesso==0" );
							ret = this.BadRequest("DispConn"); //dispositivo Già Connesso
							proseguiElaborazione = false;
						}
					}

					if (proseguiElaborazione)
					{ 
						try
						{
							// The commit happens only when InsDispositivoRt returns true; a false
							// result or an exception rolls back, and both cases end in a 500
							// below.
							db.BeginTransaction();

							result = db.InsDispositivoRt(req.dispositivo);

							if (result)
							{
								db.CommitTransaction();
							}
							else
							{
								db.RollbackTransaction();
							}
						}
						catch (Exception)
						{
							db.RollbackTransaction();
							result = false;
						}

						if (!result)
						{
							_logger.Error("PostInsDispositivoRt > Errore in esecuzione query");
							ret = StatusCode(500);
							return ret;
						}

						_logger.Info("PostInsDispositivoRt > Operazione riuscita con successo");
						ret = Ok();
					}
				}
                else
                {
                    _logger.Error("PostInsDispositivoRt > Connessione a DB fallita");
                    ret = StatusCode(500);
                }
            }
            catch (Exception e)
            {
                _logger.Error("PostInsDispositivoRt > ECCEZIONE: " + e);
                // Unlike the other failure paths, this 500 carries the exception message in its
                // body.
                ret = StatusCode(500, "An error occurred: " + e.Message);
            }
            finally
            {
                if (db != null)
                    db.Disconnect();
            }

            return ret;
        }
    }
}
