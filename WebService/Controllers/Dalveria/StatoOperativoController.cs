/*
 * Handles a POST to /api/dalveria/StatoOperativo that carries operational status for a device's
 * slaves. It writes nothing to the database itself; it only places the packet in
 * DbTask.mapPcktStatoOperativo for DbTask to process. Each accepted request gets a process-wide
 * sequence number, used only in the logs, so they can be compared with the sender's own packet
 * numbering. If the packet cannot be queued, only a warning is logged and the response stays
 * successful.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALVERIA;
using DALVERIA.Talrilix;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenriRio.Core;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using WebService.DbManagement;
using WebService.Tasks;
using WebService.Utilities;

namespace WebService.Controllers.Dalveria
{
    #region Class StatoOperativoController
    [Route("/api/dalveria/")]
    public class StatoOperativoController : Controller
    {
        #region _logger
        /// <summary>
        /// Static logger shared by every per-request controller instance.
        /// </summary>
        private static readonly NLogLogger _logger = new NLogLogger("DalveriaStatoOperativoControllerLogger"); // classe x log
        #endregion _logger

        // counters
        private static long stReqProgrCounter = 0;      // x depth analisys diagnostiche tra DALVERIA e web service ( progr/ del pacchetto ricevuto dal DALVERIA )

        #region Constructor
        /// <summary>
        /// Only traces creation, once per request.
        /// </summary>
        public StatoOperativoController()
        {
            string sRefMethod = "StatoOperativoController";             // stringa x identificare il metodo in chiamate di log

            try
            {
                _logger.Trace($"{sRefMethod} > Costruttore");
            }
            catch (Exception exc) { _logger.Error($"{sRefMethod} > ECCEZIONE: {exc}"); }
        }
        #endregion Constructor

        #region PostStatoOperativo
        /// <summary>
        /// Websevice di stato operativo, prevede inserimento dati su db
        /// </summary>
        [HttpPost("/api/dalveria/[controller]")]
        public void PostStatoOperativo([FromBody] DalleDexOpStatus jsonReq)
        {
            string sMessage = "";                           // stringa messaggio   
            try
            {
                // A packet with no SlavesStatus is rejected with 406, the same as a missing body.
                if (jsonReq == null || jsonReq.SlavesStatus == null)        // json request
                {
                    HttpContext.Response.StatusCode = 406;                  // return Status Code
                    sMessage = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(DalleDexOpStatus), jsonReq)}";
                    _logger.Error($"PostStatoOperativo{sMessage}");
                    return;
                }
                else
                {
                    // Interlocked keeps the shared static counter correct under concurrent
                    // requests. The first request after process start gets 1, and numbering
                    // restarts when the process restarts.
                    long lReqProgr = System.Threading.Interlocked.Increment(ref stReqProgrCounter);   // progressivo di chiamata webservice ( x controllo con il progressivo del DALVERIA )
                    sMessage = $" > JSON {typeof(DalleDexOpStatus).Name} ricevuto: (progr. richiesta: {lReqProgr}): {Utils.ObjectToJsonString(typeof(DalleDexOpStatus), jsonReq)}";
                    _logger.Info($"PostStatoOperativo{sMessage}");          // log chiamata
                    // TimeStamp is shown both raw and converted to a date, to check the sender's
                    // clock in the trace log.
                    sMessage = $" > Dati significativi ricevuti: matricola_dispositivo={jsonReq.DeviceIdCode}, diagnostic_byte={jsonReq.DiagnosticByte}" +
                        $", num_slaves={jsonReq.NumOfSlaves}, ts_invio={jsonReq.TimeStamp} ({DateTimeUtils.TimestampToDateTime((ulong)jsonReq.TimeStamp)})";
                    _logger.Trace($"PostStatoOperativo{sMessage}");
                    // When TryAdd fails the packet is not queued, and the response keeps the
                    // default 200 because no status is set here.
                    if (!DbTask.mapPcktStatoOperativo.TryAdd(jsonReq))      // aggiungo pacchetto processato
                    {
                        sMessage = $" > Non riuscita aggiunta pacchetto a collection per task DbTask. NUM. ELEMENTI IN COLLECTION:" +
                            $"{DbTask.mapPcktStatoOperativo.Count()}";
                        _logger.Warn($"PostStatoOperativo{sMessage}");
                    }
                    else
                        _logger.Debug($"PostStatoOperativo > Inserimento OK");
                    // Repeats the sequence number, so the start and end log lines of one request
                    // can be paired.
                    sMessage = $" > Concluse operazioni per dispositivo {jsonReq.DeviceIdCode} (progr. richiesta: {lReqProgr})";     // loggo
                    _logger.Info($"PostStatoOperativo{sMessage}");
                }
            }
            catch (Exception exc)
            {
                // Answers 500 without any status having been queued.
                _logger.Error($"PostStatoOperativo > ECCEZIONE: {exc}");
                HttpContext.Response.StatusCode = 500;
                return;
            }
        }
        #endregion PostStatoOperativo
    }
    #endregion Class StatoOperativoController
}
