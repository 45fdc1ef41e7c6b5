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
    #region Class VariabiliProcessoController
    /// <summary>
    /// As in the other Dalveria controller, the absolute action template gives
    /// /api/dalveria/VariabiliProcesso.
    /// </summary>
    [Route("/api/dalveria/")]
    public class VariabiliProcessoController : Controller
    {
        #region _logger
        private static readonly NLogLogger _logger = new NLogLogger("DalveriaVariabiliProcessoControllerLogger"); // classe x log
        #endregion _logger

        // counters
        private static long stReqProgrCounter = 0;      // x depth analisys diagnostiche tra DALVERIA e web service ( progr/ del pacchetto ricevuto dal DALVERIA )

        #region Constructor
        public VariabiliProcessoController()
        {
            string sRefMethod = "VariabiliProcessoController";             // stringa x identificare il metodo in chiamate di log

            try
            {
                _logger.Trace($"{sRefMethod} > Costruttore");
            }
            catch (Exception exc) { _logger.Error($"{sRefMethod} > ECCEZIONE: {exc}"); }
        }
        #endregion Constructor

        #region PostVariabiliProcesso
        /// <summary>
        /// Websevice di variabili di processo, prevede inserimento dati su db
        /// </summary>
        [HttpPost("/api/dalveria/[controller]")]
        public void PostVariabiliProcesso([FromBody] DalleDexProcVar jsonReq)
        {
            string sMessage = "";                           // stringa messaggio   
            try
            {
                // Only a null body is rejected. Unlike the operating-status endpoint, the inner
                // data is not checked.
                if (jsonReq == null)        // json request
                {
                    HttpContext.Response.StatusCode = 406;                  // return Status Code
                    sMessage = $" > Errore in JSON ricevuto: {Utils.ObjectToJsonString(typeof(DalleDexProcVar), jsonReq)}";
                    _logger.Error($"PostVariabiliProcesso{sMessage}");
                    return;
                }
                else
                {
                    // This counter is separate from the one in StatoOperativoController, so the
                    // two sequences advance independently.
                    long lReqProgr = System.Threading.Interlocked.Increment(ref stReqProgrCounter);   // progressivo di chiamata webservice ( x controllo con il progressivo del DALVERIA )
                    sMessage = $" > JSON {typeof(DalleDexProcVar).Name} ricevuto: (progr. richiesta: {lReqProgr}): {Utils.ObjectToJsonString(typeof(DalleDexProcVar), jsonReq)}";
                    _logger.Info($"PostVariabiliProcesso{sMessage}");      // log chiamata
                    sMessage = $" > Dati significativi ricevuti: matricola_dispositivo={jsonReq.DeviceIdCode}, num_slaves={jsonReq.NumOfSlaves}, ts_invio={jsonReq.TimeStamp} ({DateTimeUtils.TimestampToDateTime((ulong)jsonReq.TimeStamp)})";
                    _logger.Trace($"PostVariabiliProcesso{sMessage}");
                    // Inserimento di acquisizione su db
                    if (!DbTask.mapPcktVariabiliProcesso.TryAdd(jsonReq))      // aggiungo pacchetto processato
                    {
                        sMessage = $" > Non riuscita aggiunta pacchetto a collection per task DbTask. NUM. ELEMENTI IN COLLECTION:" +
                            $"{DbTask.mapPcktVariabiliProcesso.Count()}";
                        _logger.Warn($"PostVariabiliProcesso{sMessage}");
                    }
                    else
                        _logger.Debug($"PostVariabiliProcesso > Inserimento OK");
                    // Inserimento di pachetti per invio MQTT
                    if (MqttTaskBase.IsMqttOn())
                    {
                        // A non-positive timestamp is replaced with local server time. This
                        // happens after the packet was handed to DbTask, and only when MQTT is on.
                        if (jsonReq.TimeStamp <= 0)
                        {
                            // inserisco TimeStamp di sistema e non del pacchetto ricevuto in quanto il lettore non è sincrono e la data letta spesso fa riferimento al 2000 ( inizializzazione RTC )
                            jsonReq.TimeStamp = (int)DateTimeUtils.DateTimeToTimeStamp(DateTime.Now);
                        }
                        // A packet refused by the MQTT queue is only logged. The DB queue has
                        // already accepted or refused it on its own, and the response is still
                        // 200.
                        if (!MqttTaskBase.PacketsToElab.TryAdd(jsonReq))        // aggiungo pacchetto da processare all'invio MQTT
                        {
                            sMessage = $" > Non riuscita aggiunta pacchetto a collection per invio MQTT. Num. pacchetti da elaborare in collection: {MqttTaskBase.PacketsToElab.Count()}";
                            _logger.Warn($"PostVariabiliProcesso{sMessage}");
                        }
                    }
                    sMessage = $" > Concluse operazioni per dispositivo {jsonReq.DeviceIdCode} (progr. richiesta: {lReqProgr})";     // loggo
                    _logger.Info($"PostVariabiliProcesso{sMessage}");
                }
                return;
            }
            catch (Exception exc)
            {
                // An exception after the DB enqueue still answers 500, so a 500 here does not mean
                // nothing was queued.
                _logger.Error($"PostVariabiliProcesso > ECCEZIONE: {exc}");
                HttpContext.Response.StatusCode = 500;
                return;
            }
        }
        #endregion PostVariabiliProcesso
    }
    #endregion Class VariabiliProcessoController
}
