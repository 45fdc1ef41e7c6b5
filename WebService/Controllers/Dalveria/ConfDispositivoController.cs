/*
 * Brings the stored configuration of a device and its slaves into line with what the device
 * reports in a DalleDexConfig body. A count query picks the route. An unknown serial gets a new
 * device row and then one slave row per reported slave. A known serial has its last-update
 * timestamp refreshed and its stored slaves compared with the reported count and types; any
 * mismatch deletes the slaves' operating states and slave rows, then inserts them again from the
 * request. Two local flags carry these decisions from the comparison into the shared delete and
 * insert steps, and dbResult holds the result of the latest step. The transaction is committed
 * only if dbResult ends positive; otherwise it is rolled back with status 500, while a null body
 * gives 406.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using FenriRio.Core;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using DALVERIA.Talrilix;
using WebService.Utilities;


namespace WebService.Controllers.Dalveria
{
    [Route("/api/dalveria/")]
    public class ConfDispositivoController : Controller
    {
        static NLogLogger _logger = new NLogLogger("DalveriaConfDispositivoControllerLogger");
        /// <summary>
        /// Shared by all requests to this controller and incremented atomically for each non-null
        /// body, so concurrent requests get distinct numbers, starting at 1 after start-up.
        /// </summary>
        static Int64      stReqProgrCounter = 0;

        public ConfDispositivoController()
        {
            string concatMsg = "ConfDispositivoController";
            try
            {
                _logger.Trace(concatMsg + " > Costruttore");
            }
            catch (Exception e)
            {
                _logger.Error(concatMsg + " > ECCEZIONE: " + e);
            }
        }

        [HttpPost("/api/dalveria/[controller]")]
        public void PostConfDispositivo([FromBody]DalleDexConfig jsonReq)
        {
            // Set when the stored slaves no longer match the report; it triggers deletion of both
            // the operating states and the slave rows for the serial.
            bool deleteStatiOpSlaves = false;
            // Set whenever slave rows must be written from the request: after a mismatch, for a
            // new device, or for a known device that has no stored slaves but reports some.
            bool insertRecord        = false;
            IEnumerable<SelSlave> selSlaves = null;
            DbManagerStatoImpianto dbm = null;
            string concatMsg = "";
            // Each step overwrites this value, so the final commit decision depends on whichever
            // query ran last.
            long dbResult = Utils.RES_QUERY_ERROR;

            try
            {
                if (jsonReq == null)
                {
                    // Ritorna codice di stato 406 (Not Acceptable)
                    this.HttpContext.Response.StatusCode = 406;
                    dbResult = Utils.RES_QUERY_ERROR;
                    concatMsg = " > Errore in JSON ricevuto: " + Utils.ObjectToJsonString(typeof(DalleDexConfig), jsonReq);
                    _logger.Error("PostConfDispositivo" + concatMsg);
                }
                else
                {
                    // Progressivo richiesta
                    var tmpReqProgrCounter = System.Threading.Interlocked.Increment(ref stReqProgrCounter);

                    // tmpReqProgrCounter appears only here and in the closing log message, so the
                    // start and end lines of one request can be paired.
                    concatMsg = " > JSON DalleDexConfig ricevuto (progr. richiesta: " + tmpReqProgrCounter + "): " +
                                Utils.ObjectToJsonString(typeof(DalleDexConfig), jsonReq);
                    _logger.Info("PostConfDispositivo" + concatMsg);
                    concatMsg = " > Dati significativi ricevuti: " +
                                    "matricola_dispositivo=" + jsonReq.DeviceIdCode + ", tipo_dispositivo=" + jsonReq.DeviceType +
                                    ", num_slaves=" + jsonReq.NumOfSlaves + ", ts_invio=" + jsonReq.TimeStamp +
                                    " (" + DateTimeUtils.TimestampToDateTime((ulong)jsonReq.TimeStamp) + ")";
                    _logger.Trace("PostConfDispositivo" + concatMsg);


                    dbm = new DbManagerStatoImpianto();
                    if (dbm.Connect())
                    {
                        Parameter[] pars = { 
                            new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode)
                        };

                        // The count picks the branch: positive means the serial exists, zero means
                        // first contact, and any other value is treated as a failed query, after
                        // which neither flag is set and no write follows.
                        dbResult = dbm.SelCountQuery("SelCountDispositivo", pars);
                        if (dbResult > 0)
                        {
                            concatMsg = " > Trovato record di matricola " + jsonReq.DeviceIdCode + ", si effettua UPDATE ";
                            _logger.Trace("PostConfDispositivo" + concatMsg);

                            Parameter[] upPars = { 
                                new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode),
                                new Parameter("param_ts_ultimo_aggiornamento", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now))
                            };

                            // The transaction starts only after the count, so the count query runs
                            // outside it.
                            dbm.BeginTransaction();

                            dbResult = dbm.UpdateQuery("UpdtDispositivoSetTimestamp", upPars);
                            if (dbResult > 0)
                            {
                                concatMsg = " > UPDATE OK";
                                _logger.Trace("PostConfDispositivo" + concatMsg);

                                Parameter[] selSlavesPars = { 
                                    new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode)
                                };

                                selSlaves = dbm.SelSlavesQuery("SelSlavesDispositivo", selSlavesPars);
                                // A null or empty result is handled the same as "no stored
                                // slaves".
                                if (selSlaves != null && selSlaves.Any())
                                {
                                    int i = 0;

                                    concatMsg = " > Trovati in DB slaves per matricola " + jsonReq.DeviceIdCode;
                                    _logger.Trace("PostConfDispositivo" + concatMsg);

                                    // Si confrontano gli slaves in DB e quelli comunicati dal dispositivo
                                    if (selSlaves.Count() != jsonReq.NumOfSlaves)
                                    {
                                        // Per semplicità, in caso di differenza nel numero di slaves si considera che sia cambiata la
                                        // configurazione del dispositivo con inserimento/sostituzione/eliminazione di uno o più slaves
                                        deleteStatiOpSlaves = true;
                                        // Both flags together replace the whole slave set. For
                                        // example, two slaves stored and NumOfSlaves 3 gives
                                        // differing counts, so the types are not compared at all.
                                        insertRecord        = true;
                                    }
                                    else
                                    {
                                        // With equal counts, the i-th stored slave is compared
                                        // with SlavesType[i], so the check is positional and
                                        // depends on the order in which the query returns slaves.
                                        // The first differing type ends the loop.
                                        foreach (var select in selSlaves)
                                        {
                                            concatMsg = " > SLAVE: matricola_dispositivo=" + select.matricola_dispositivo + 
                                                        ", id_slave=" + select.id_slave + ", tipo_slave=" + select.tipo_slave + 
                                                        ", ts_ultimo_aggiornamento=" + select.ts_ultimo_aggiornamento;
                                            _logger.Trace("PostConfDispositivo" + concatMsg);

                                            // Example: stored types A, B and reported A, C. The
                                            // first pair matches, the second differs, both flags
                                            // are set and the loop breaks. If every type matches,
                                            // neither flag is set and only the timestamp update is
                                            // committed.
                                            if (!select.tipo_slave.Equals(jsonReq.SlavesType[i++]))
                                            {
                                                deleteStatiOpSlaves = true;
                                                insertRecord        = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if(jsonReq.NumOfSlaves > 0)
                                {
                                    // Eventuale stato inconsistente DB
                                    insertRecord = true;

                                    // With nothing stored there is nothing to delete, so only the
                                    // insert flag is set. If NumOfSlaves is also 0, nothing
                                    // further runs and the timestamp update commits.
                                    concatMsg = " > Nessuno slave trovato per matricola " + jsonReq.DeviceIdCode;
                                    _logger.Warn("PostConfDispositivo" + concatMsg);
                                }

                            }
                            else if (dbResult == 0)
                            {
                                // dbResult is 0 here and neither flag is set, so the commit test
                                // later fails and the request is rolled back with 500.
                                concatMsg = " > Nessun record di dispositivo matricola " + jsonReq.DeviceIdCode + " aggiornato";
                                _logger.Warn("PostConfDispositivo" + concatMsg);
                            }
                            else
                            {
                                concatMsg = " > Problemi nell'esecuzione della UPDATE dispositivo";
                                _logger.Error("PostConfDispositivo" + concatMsg);
                            }
                        }
                        else if (dbResult == 0)
                        {
                            concatMsg = " > Nessun record di matricola " + jsonReq.DeviceIdCode + " trovato in DB";
                            _logger.Trace("PostConfDispositivo" + concatMsg);

                            dbm.BeginTransaction();

                            // The new device row gets id_macchina 0, and the first-connection and
                            // last-update timestamps each come from their own DateTime.Now read.
                            Parameter[] insPars = {
                                new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode),
                                new Parameter("param_tipo_dispositivo", jsonReq.DeviceType),
                                new Parameter("param_id_macchina", 0L),
                                new Parameter("param_ts_prima_connessione", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now)),
                                new Parameter("param_ts_ultimo_aggiornamento", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now))
                            };

                            bool insOk = dbm.InsertQuery("InsDispositivo", insPars);
                            if (insOk)
                            {
                                concatMsg = " > INSERT dispositivo OK";
                                _logger.Trace("PostConfDispositivo" + concatMsg);
                            
                                insertRecord = true;
                                // InsertQuery returns a bool, so dbResult is forced to 1. Without
                                // this it would still hold the 0 from the count, and a successful
                                // insert would be rolled back.
                                dbResult = 1;
                            }
                            else
                            {
                                concatMsg = " > Problemi nell'esecuzione della INSERT dispositivo";
                                _logger.Warn("PostConfDispositivo" + concatMsg);

                                // insertRecord stays false, so no slave rows are attempted and the
                                // transaction is rolled back.
                                dbResult = Utils.RES_QUERY_ERROR;
                            }
                        }
                        else
                        {
                            concatMsg = " > Problemi nell'esecuzione della SELECT COUNT dispositivo";
                            _logger.Error("PostConfDispositivo" + concatMsg);
                        }

                        // NOTA: Per semplicità, in caso di differenza nel numero di slaves o di uno qualsiasi dei tipi di slaves si considera che 
                        // sia cambiata la configurazione del dispositivo e quindi si cancellino dalla tabella di stato op. degli slaves tutti gli
                        // stati operativi relativi alla matricola specificata
                        if (deleteStatiOpSlaves == true)
                        {
                            // One parameter array is reused by both deletes, since both take only
                            // the device serial.
                            Parameter[] delPars = { 
                                new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode)
                            };

                            // Prima si canecellano gli stati operativi per la tabella di stato degli slaves
                            dbResult = dbm.DeleteQuery("DelStatiOpSlavesDispositivo", delPars);
                            // Deleting zero operating states is only a warning and the slave
                            // delete still runs; any other non-success result skips it.
                            if (dbResult >= 0)
                            {
                                concatMsg = " > DELETE stati operativi slaves OK";
                                _logger.Trace("PostConfDispositivo" + concatMsg);

                                if (dbResult == 0)
                                {
                                    concatMsg = " > Nessun record di stati operativi slaves di dispositivo matricola " + jsonReq.DeviceIdCode + " eliminato";
                                    _logger.Warn("PostConfDispositivo" + concatMsg);
                                }


                                // Poi si canecellano gli slaves dalla tabella degli slaves
                                dbResult = dbm.DeleteQuery("DelSlavesDispositivo", delPars);
                                // The slave delete's count becomes dbResult. If it removes no
                                // rows, dbResult is 0 and the final commit test fails, even though
                                // the inserts below still run.
                                if (dbResult > 0)
                                {
                                    concatMsg = " > DELETE slaves OK";
                                    _logger.Trace("PostConfDispositivo" + concatMsg);
                                }
                                else if (dbResult == 0)
                                {
                                    concatMsg = " > Nessun record di slaves di dispositivo matricola " + jsonReq.DeviceIdCode + " eliminato";
                                    _logger.Warn("PostConfDispositivo" + concatMsg);
                                }
                                else
                                {
                                    concatMsg = " > Problemi nell'esecuzione della DELETE slaves";
                                    _logger.Error("PostConfDispositivo" + concatMsg);
                                    // Clearing the flag stops slaves from being re-inserted after
                                    // a failed delete; the transaction is then rolled back.
                                    insertRecord = false;
                                }
                            }
                            else
                            {
                                concatMsg = " > Problemi nell'esecuzione della DELETE stati operativi slaves";
                                _logger.Error("PostConfDispositivo" + concatMsg);
                            }
                        }

                        // NOTA: Questa parte gestisce anche la rimessa in vita di slaves precedentemente eliminati dalle tabelle di stato
                        // in quanto considerati dismessi e per i quali si riceve nuova configurazione ed inserimento dati di stato (es. Master Modbus reload)
                        if (insertRecord == true && jsonReq.NumOfSlaves > 0)
                        {
                            // Slaves are numbered by position starting at 1: NumOfSlaves 3 with
                            // SlavesType [X, Y, Z] gives id_slave 1, 2, 3 with types X, Y, Z. A
                            // SlavesType shorter than NumOfSlaves throws IndexOutOfRangeException
                            // and ends in the catch with 500.
                            for(int i = 0; i < jsonReq.NumOfSlaves; i++)
                            {
                                Parameter[] insSlavePars = { 
                                    new Parameter("param_matricola_dispositivo", jsonReq.DeviceIdCode),
                                    new Parameter("param_id_slave", i+1),
                                    new Parameter("param_tipo_slave", jsonReq.SlavesType[i]),
                                    new Parameter("param_ts_ultimo_aggiornamento", DateTimeUtils.DateTimeToTimeStamp(DateTime.Now))
                                };

                                // A successful insert leaves dbResult unchanged, so the positive
                                // value from the update, device insert or slave delete carries
                                // through to the commit test.
                                bool insOk = dbm.InsertQuery("InsSlaveDispositivo", insSlavePars);
                                if (insOk)
                                {
                                    concatMsg = " > INSERT slaves OK";
                                    _logger.Trace("PostConfDispositivo" + concatMsg);
                                }
                                else
                                {
                                    concatMsg = " > Problemi nell'esecuzione della INSERT slaves";
                                    _logger.Error("PostConfDispositivo" + concatMsg);

                                    // The first failing slave stops the loop and marks an error,
                                    // so every write of this request is rolled back.
                                    dbResult = Utils.RES_QUERY_ERROR;
                                    break;
                                }
                            }
                        }

                        // Example: a new device with two slaves gets dbResult 1 from the device
                        // insert, unchanged by two successful slave inserts, so the transaction
                        // commits.
                        if (dbResult > 0)
                        {
                            dbm.CommitTransaction();
                            dbResult = 1;
                        }
                        else
                        {
                            // In caso di problemi da parte di una query, si interrompe l'esecuzione delle query successive
                            dbm.RollbackTransaction();
                            // Ritorna codice di stato 500 (Internal server error)
                            this.HttpContext.Response.StatusCode = 500;
                        }
                    }
                    else
                    {
                        concatMsg = " > Problemi di connessione al DB";
                        _logger.Warn("PostConfDispositivo" + concatMsg);
                        // Ritorna codice di stato 500 (Internal server error)
                        this.HttpContext.Response.StatusCode = 500;
                    }

                    concatMsg = " > Concluse operazioni per dispositivo " + jsonReq.DeviceIdCode + " (progr. richiesta: " + tmpReqProgrCounter + ")";
                    _logger.Info("PostConfDispositivo" + concatMsg);
                }
            }
            catch (Exception e)
            {
                _logger.Error("PostConfDispositivo > ECCEZIONE: " + e);

                this.HttpContext.Response.StatusCode = 500;
                dbResult = Utils.RES_QUERY_ERROR;

                if (dbm != null)
                {
                    dbm.RollbackTransaction();
                }
            }
            finally
            {
                if (dbm != null)
                {
                    dbm.Disconnect();
                }
            }

            return;
        }
    }
}
