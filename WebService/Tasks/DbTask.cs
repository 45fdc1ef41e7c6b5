/*
 * A singleton background loop drains the two bounded queues filled by the controllers and writes
 * each packet to the plant status database. Every 10 seconds it also marks devices as disconnected
 * or reconnected. Start runs Process on a long-running task with a cancellation token, and Stop
 * cancels it and waits up to 5 seconds. Each packet gets its own DbManagerStatoImpianto connection
 * and one transaction, so a failure anywhere in a packet rolls back all of its rows and the packet
 * is dropped. A status write clears FLAG_DISCONNESSO through its query, and the periodic check
 * sets the flag again once a device's timeout has passed.
 */
using DALVERIA.Talrilix;
using FenriRio.Core;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Utilities;

namespace WebService.Tasks
{
    /// <summary>
    /// Task di scrittura su DB (StatoImpianto) dei pacchetti di stato operativo e variabili di processo
    /// messi in coda dai controller StatoOperativo e VariabiliProcesso, e controllo periodico dei dispositivi
    /// disconnessi (timeout per matricola da SelMatricolaTimeoutDispositivi)
    /// </summary>
    /// <remarks>
    /// Query (FenriRio.DataAccess.config); i parametri ts sono DateTime (invio = ora del dispositivo, ricezione = ora locale):
    ///  UpdtStatoDispositivo(matricola, stato_diagnostico int, macrostato int|DBNull, stato_operativo string|DBNull, ts_invio, ts_ricezione):
    ///   DISPOSITIVI: STATO_DIAGNOSTICO, MACROSTATO e STATO_OPERATIVO (se non NULL), TS_INVIO_STATO, TS_RICEZIONE_STATO, FLAG_DISCONNESSO = 0
    ///  UpdtStatoOperativoSlave(matricola, id_slave, macrostato, stato_operativo, ts_invio, ts_ricezione): RT_STATI_OPERATIVI_SLAVES,
    ///   se 0 righe InsertStatoOperativoSlaveRt
    ///  UpdtVariabileRt(matricola, id_slave, id_variabile, valore_variabile, ts_invio, ts_ricezione): RT_VARIABILI, se 0 righe InsertVariabileRt
    ///  SelRtAllarmiByDispSlave, InsertAllarmeRt, DelAllarmeRt(matricola, id_slave, id_allarme): RT_ALLARMI
    ///  SelMatricolaTimeoutDispositivi (MATRICOLA_DISPOSITIVO, VALORE_PARAMETRO = timeout in secondi),
    ///  UpdtFlagDisconnessoDispositivo(matricola, flag_disconnesso): DISPOSITIVI.FLAG_DISCONNESSO
    /// </remarks>
    public class DbTask
    {
        /// <summary>
        /// Milliseconds the loop sleeps after a pass in which neither queue held a packet.
        /// </summary>
        private const int MSEC_ATTESA_PACCHETTI = 100;
        /// <summary>
        /// Milliseconds between two checks for disconnected devices.
        /// </summary>
        private const long MSEC_CONTROLLO_TIMEOUT = 10000;

        private static NLogLogger _logger = new NLogLogger("DbTaskLogger");

        /// <summary>
        /// Bounded to 3000 packets. When a queue is full, Add blocks and TryAdd returns false until
        /// the loop takes packets out.
        /// </summary>
        public static BlockingCollection<DalleDexOpStatus> mapPcktStatoOperativo = new BlockingCollection<DalleDexOpStatus>(3000);
        public static BlockingCollection<DalleDexProcVar> mapPcktVariabiliProcesso = new BlockingCollection<DalleDexProcVar>(3000);

        private Task _task;
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Restarted after each disconnection check; Process polls it on every pass.
        /// </summary>
        private CTimerSw _timerTimeout = new CTimerSw();

        #region Singleton

        private static DbTask _instance;
        public static DbTask Instance
        {
            get
            {
                if (null == _instance)
                {
                    _instance = new DbTask();
                }
                return _instance;
            }
        }

        private DbTask()
        {
            _logger.Info("DbTask >>> Costruttore");
        }

        #endregion

        //Avvio del task
        public void Start()
        {
            // A second Start while the task is set does nothing, so only one loop is launched.
            if (_task == null)
            {
                _logger.Info("Start > Lancio task");
                _cancellationToken = new CancellationTokenSource();
                // The token is captured here so the loop keeps watching the source it was started
                // with.
                CancellationToken token = _cancellationToken.Token;
                _task = new Task(() =>
                {
                    Process(token);
                }, token, TaskCreationOptions.LongRunning);
                _task.Start();
            }
        }

        //Fermo il task
        public void Stop()
        {
            try
            {
                if (_task != null)
                {
                    _logger.Info("Stop > Arresto task");
                    // Cancellation is noticed only between passes or during the idle wait, so a
                    // packet write in progress finishes first.
                    _cancellationToken.Cancel();
                    // Returns after 5 seconds even if the loop has not ended. Any exception from
                    // Wait is logged as a warning, and in that case _task is not cleared.
                    _task.Wait(5000);
                    _task = null;
                }
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex);
            }
        }

        //Processo di lavoro del task (token: quello del proprio avvio, un nuovo Start dopo Stop non lo sostituisce)
        private void Process(CancellationToken token)
        {
            // The first disconnection check comes 10 seconds after the loop starts.
            _timerTimeout.Start(MSEC_CONTROLLO_TIMEOUT);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    bool bElaborato = false;

                    DalleDexOpStatus pcktStato;
                    // TryTake without a timeout returns false at once on an empty queue. Status
                    // packets are drained completely before any variable packets, so a steady
                    // stream of status packets delays the variables.
                    while (mapPcktStatoOperativo.TryTake(out pcktStato))
                    {
                        ScriviStatoOperativo(pcktStato);
                        bElaborato = true;
                    }

                    DalleDexProcVar pcktVariabili;
                    while (mapPcktVariabiliProcesso.TryTake(out pcktVariabili))
                    {
                        ScriviVariabiliProcesso(pcktVariabili);
                        bElaborato = true;
                    }

                    // Polled once per pass, so checks are at least 10 seconds apart and later when
                    // draining the queues takes long.
                    if (_timerTimeout.TstTimeOut())
                    {
                        ControlloDispositiviDisconnessi();
                        _timerTimeout.Start(MSEC_CONTROLLO_TIMEOUT);
                    }

                    // The loop sleeps only when no packets were written. WaitOne on the token's
                    // handle returns early when Stop cancels.
                    if (!bElaborato)
                    {
                        token.WaitHandle.WaitOne(MSEC_ATTESA_PACCHETTI);
                    }
                }
                catch (Exception ex)
                {
                    // Logging and continuing keeps the loop alive. The packet being handled when
                    // the exception occurred is not put back.
                    _logger.Error("Process > ECCEZIONE: " + ex);
                }
            }
            _logger.Info("Process > Task terminato");
        }

        //Stato del dispositivo (diagnostic byte, slave 0 = master), stato operativo degli slave e allarmi attivi
        private void ScriviStatoOperativo(DalleDexOpStatus pckt)
        {
            // A new manager and connection for each packet, disconnected in finally.
            DbManagerStatoImpianto db = new DbManagerStatoImpianto();
            // The device's Unix timestamp in seconds is converted to local time, as the reception
            // time is.
            DateTime tsInvio = DateTimeUtils.TimestampToDateTime((ulong)pckt.TimeStamp);
            DateTime tsRicezione = DateTime.Now;

            if (!db.Connect())
            {
                // The packet has already been taken from the queue, so it is lost rather than
                // retried.
                _logger.Error($"ScriviStatoOperativo > Connessione a DB fallita, pacchetto di {pckt.DeviceIdCode} perso");
                return;
            }
            try
            {
                // One transaction covers every slave row, every alarm and the device row, so any
                // exception rolls all of them back.
                db.BeginTransaction();

                SlaveStatus? master = null;
                foreach (SlaveStatus slave in pckt.SlavesStatus)
                {
                    // slaveId must be a decimal integer string; otherwise int.Parse throws and the
                    // whole packet is rolled back.
                    int idSlave = int.Parse(slave.slaveId, NumberStyles.Integer);
                    if (idSlave == Utils.MASTER_SLAVE_ID)
                    {
                        // The master's status goes into the device row rather than the slave
                        // table. If several entries carry the master id, the last one wins.
                        master = slave;
                    }
                    else
                    {
                        Parameter[] pars = new Parameter[] {
                            new Parameter("param_matricola_dispositivo", pckt.DeviceIdCode, ParameterDirection.Input),
                            new Parameter("param_id_slave", idSlave, ParameterDirection.Input),
                            new Parameter("param_macrostato", slave.slaveOpMacroStatus, ParameterDirection.Input),
                            new Parameter("param_stato_operativo", slave.slaveOpStatus, ParameterDirection.Input),
                            new Parameter("param_ts_invio", tsInvio, ParameterDirection.Input),
                            new Parameter("param_ts_ricezione", tsRicezione, ParameterDirection.Input)
                        };
                        int nRes = db.UpdateQuery("UpdtStatoOperativoSlave", pars);
                        // Update first; only when no row matched is a new slave row inserted.
                        if (nRes == Utils.RES_QUERY_NO_RECORD)
                        {
                            db.InsertStatoOperativoSlaveRt(new SelStatoOperativoSlave
                            {
                                matricola_dispositivo = pckt.DeviceIdCode,
                                id_slave = idSlave,
                                macrostato = slave.slaveOpMacroStatus,
                                stato_operativo = slave.slaveOpStatus,
                                ts_invio = tsInvio,
                                ts_ricezione = tsRicezione
                            });
                        }
                    }
                    // Alarms are written for every slave, the master included.
                    ScriviAllarmi(db, pckt.DeviceIdCode, idSlave, slave.slaveAlarms, tsInvio, tsRicezione);
                }

                Parameter[] parsDisp = new Parameter[] {
                    new Parameter("param_matricola_dispositivo", pckt.DeviceIdCode, ParameterDirection.Input),
                    new Parameter("param_stato_diagnostico", Convert.ToInt32(pckt.DiagnosticByte, 16), ParameterDirection.Input),
                    new Parameter("param_macrostato", master.HasValue ? (object)master.Value.slaveOpMacroStatus : DBNull.Value, ParameterDirection.Input),
                    new Parameter("param_stato_operativo", master.HasValue ? Utils.GetStringDBNULL(master.Value.slaveOpStatus) : DBNull.Value, ParameterDirection.Input),
                    new Parameter("param_ts_invio", tsInvio, ParameterDirection.Input),
                    new Parameter("param_ts_ricezione", tsRicezione, ParameterDirection.Input)
                };
                // An unknown device only produces a warning; the slave and alarm rows written
                // above are still committed.
                if (db.UpdateQuery("UpdtStatoDispositivo", parsDisp) == Utils.RES_QUERY_NO_RECORD)
                {
                    _logger.Warn($"ScriviStatoOperativo > Dispositivo {pckt.DeviceIdCode} non presente in DB");
                }

                db.CommitTransaction();
                _logger.Debug($"ScriviStatoOperativo > Scritto stato operativo di {pckt.DeviceIdCode}");
            }
            catch (Exception ex)
            {
                _logger.Error($"ScriviStatoOperativo > ECCEZIONE per {pckt.DeviceIdCode}: {ex}");
                // Any failure rolls back everything written for this packet.
                db.RollbackTransaction();
            }
            finally
            {
                db.Disconnect();
            }
        }

        //Allarmi attivi: bit a 1 della stringa esadecimale (letta dal bit meno significativo), id allarme = posizione del bit + 1.
        //Un allarme gia' attivo mantiene i tempi di insorgenza, uno non piu' attivo viene cancellato
        private void ScriviAllarmi(DbManagerStatoImpianto db, string matricola, int idSlave, string slaveAlarms, DateTime tsInvio, DateTime tsRicezione)
        {
            // A null alarm string becomes empty, which leaves no active alarms, so every stored
            // alarm of this slave is deleted. For example, a binary string 0101 is reversed to
            // 1010, so positions 0 and 2 give alarm ids 1 and 3.
            string bits = Utils.ReverseString(Utils.HexToBinaryString(slaveAlarms ?? ""));
            List<int> attivi = new List<int>();
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == Utils.ACTIVE_ALARM)
                {
                    attivi.Add(i + 1);
                }
            }

            Parameter[] pars = new Parameter[] {
                new Parameter("param_matricola_dispositivo", matricola, ParameterDirection.Input),
                new Parameter("param_id_slave", idSlave, ParameterDirection.Input)
            };
            IEnumerable<SelRtAllarme> presenti = db.SelRtAllarmiQuery("SelRtAllarmiByDispSlave", pars);
            // A null result is treated as a failed query and thrown, so the caller rolls back the
            // whole packet rather than deleting or duplicating alarms.
            if (presenti == null)
            {
                throw new Exception("Errore in esecuzione query SelRtAllarmiByDispSlave");
            }
            List<int> idPresenti = presenti.Select(a => a.id_allarme).ToList();

            // Alarms stored but no longer active are deleted; Except also collapses duplicate ids.
            foreach (int idAllarme in idPresenti.Except(attivi))
            {
                Parameter[] parsDel = new Parameter[] {
                    new Parameter("param_matricola_dispositivo", matricola, ParameterDirection.Input),
                    new Parameter("param_id_slave", idSlave, ParameterDirection.Input),
                    new Parameter("param_id_allarme", idAllarme, ParameterDirection.Input)
                };
                db.DeleteQuery("DelAllarmeRt", parsDel);
            }
            // Newly active alarms are inserted with this packet's times as their onset. Alarms
            // already stored are left untouched.
            foreach (int idAllarme in attivi.Except(idPresenti))
            {
                db.InsertAllarmiRt(new SelRtAllarme
                {
                    matricola_dispositivo = matricola,
                    id_slave = idSlave,
                    id_allarme = idAllarme,
                    ts_invio_insorgenza = tsInvio,
                    ts_ricezione_insorgenza = tsRicezione
                });
            }
        }

        //Variabili di processo con i tempi di invio (dispositivo) e di ricezione
        private void ScriviVariabiliProcesso(DalleDexProcVar pckt)
        {
            DbManagerStatoImpianto db = new DbManagerStatoImpianto();
            DateTime tsInvio = DateTimeUtils.TimestampToDateTime((ulong)pckt.TimeStamp);
            DateTime tsRicezione = DateTime.Now;

            if (!db.Connect())
            {
                _logger.Error($"ScriviVariabiliProcesso > Connessione a DB fallita, pacchetto di {pckt.DeviceIdCode} perso");
                return;
            }
            try
            {
                // One transaction per packet: a failure on any variable rolls back all variables
                // of the packet.
                db.BeginTransaction();
                foreach (SlaveVariables slave in pckt.SlaveVars)
                {
                    int idSlave = int.Parse(slave.slaveId, NumberStyles.Integer);
                    foreach (Variable variabile in slave.variables)
                    {
                        // varId must be a decimal integer string, or the packet is rolled back.
                        int idVariabile = int.Parse(variabile.varId, NumberStyles.Integer);
                        Parameter[] pars = new Parameter[] {
                            new Parameter("param_matricola_dispositivo", pckt.DeviceIdCode, ParameterDirection.Input),
                            new Parameter("param_id_slave", idSlave, ParameterDirection.Input),
                            new Parameter("param_id_variabile", idVariabile, ParameterDirection.Input),
                            new Parameter("param_valore_variabile", Utils.GetStringDBNULL(variabile.varValue), ParameterDirection.Input),
                            new Parameter("param_ts_invio", tsInvio, ParameterDirection.Input),
                            new Parameter("param_ts_ricezione", tsRicezione, ParameterDirection.Input)
                        };
                        // Update first, then insert when the update matched no row.
                        if (db.UpdateQuery("UpdtVariabileRt", pars) == Utils.RES_QUERY_NO_RECORD)
                        {
                            db.InsertVariabileRt(new SelRtVariabile
                            {
                                matricola_dispositivo = pckt.DeviceIdCode,
                                id_slave = idSlave,
                                id_variabile = idVariabile,
                                valore_variabile = variabile.varValue,
                                ts_invio = tsInvio,
                                ts_ricezione = tsRicezione
                            });
                        }
                    }
                }
                db.CommitTransaction();
                _logger.Debug($"ScriviVariabiliProcesso > Scritte variabili di {pckt.DeviceIdCode}");
            }
            catch (Exception ex)
            {
                _logger.Error($"ScriviVariabiliProcesso > ECCEZIONE per {pckt.DeviceIdCode}: {ex}");
                db.RollbackTransaction();
            }
            finally
            {
                db.Disconnect();
            }
        }

        //Dispositivi disconnessi: nessuno stato ricevuto da piu' del timeout (secondi) della matricola
        private void ControlloDispositiviDisconnessi()
        {
            DbManagerStatoImpianto db = new DbManagerStatoImpianto();
            if (!db.Connect())
            {
                _logger.Error("ControlloDispositiviDisconnessi > Connessione a DB fallita");
                return;
            }
            try
            {
                // Runs without a transaction, so each flag update stands on its own.
                IEnumerable<SelMatricoleTimeout> timeouts = db.SelMatricolaTimeoutDispositivi("SelMatricolaTimeoutDispositivi");
                if (timeouts == null)
                {
                    // A failed timeout query skips this check; the connection is still closed in
                    // finally.
                    return;
                }
                foreach (SelMatricoleTimeout item in timeouts.ToList())
                {
                    int secTimeout;
                    // A timeout value that is not an integer skips that device, leaving its flag
                    // as it is.
                    if (!int.TryParse(item.Timeout, NumberStyles.Integer, CultureInfo.InvariantCulture, out secTimeout))
                    {
                        continue;
                    }
                    Parameter[] pars = new Parameter[] {
                        new Parameter("param_matricola_dispositivo", item.Matricola, ParameterDirection.Input)
                    };
                    // A device missing from DISPOSITIVI, or a failed query, skips that device.
                    SelDispositivo disp = db.SelDispositiviQuery("SelDispositivoByMatricola", pars)?.FirstOrDefault();
                    if (disp == null)
                    {
                        continue;
                    }
                    // If no status has ever been received, the last update time stands in for the
                    // reception time.
                    DateTime? ultimaRicezione = disp.ts_ricezione_stato ?? disp.ts_ultimo_aggiornamento;
                    // With no time at all, the device counts as disconnected. For example, with a
                    // 60-second timeout, 90 seconds since the last reception gives DB_FLAG_TRUE,
                    // while exactly 60 seconds does not, because the test is strict.
                    int flagDisconnesso = (ultimaRicezione == null || (DateTime.Now - ultimaRicezione.Value).TotalSeconds > secTimeout) ? Utils.DB_FLAG_TRUE : Utils.DB_FLAG_FALSE;
                    // The flag is written only when it changes, so each transition is logged once.
                    if (flagDisconnesso != disp.flag_disconnesso)
                    {
                        Parameter[] parsFlag = new Parameter[] {
                            new Parameter("param_matricola_dispositivo", item.Matricola, ParameterDirection.Input),
                            new Parameter("param_flag_disconnesso", flagDisconnesso, ParameterDirection.Input)
                        };
                        db.UpdateQuery("UpdtFlagDisconnessoDispositivo", parsFlag);
                        _logger.Info($"ControlloDispositiviDisconnessi > Dispositivo {item.Matricola} flag_disconnesso={flagDisconnesso}");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends this check for all remaining devices; the next attempt comes
                // at the next timer expiry.
                _logger.Error("ControlloDispositiviDisconnessi > ECCEZIONE: " + ex);
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
