/*
 * Base class for the MQTT worker tasks. Static members read the MqttOn setting, choose a logger
 * name and start or stop the matching subclass singleton. Each instance reads its connection
 * settings, runs the virtual Process on a long-running Task, and caches lookup data loaded from a
 * setup database and a plant-state database. Call SetMqttType first: until it runs, IsMqttOn is
 * false so Start launches nothing, and any instance built earlier logs under an empty logger name.
 * Subclasses fill _mapVariabili through GetSetupDbData and fill _dispositivo and _mapSlaves for
 * one device through GetStatoImpiantoDbData.
 */
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using System.Collections.Generic;
using System.Linq;
using WebService.DbManagement;
using WebService.Utilities;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Net.Security;
using WebService.Broker;
using MQTTnet;
using WebService.DbManagement.SelectResults;

namespace WebService.Tasks
{
    public class MqttTaskBase
    {
        /// <summary>
        /// Holds the logger name chosen by SetMqttType. Every constructor reads it, and it stays
        /// empty if SetMqttType never reaches a known type.
        /// </summary>
        private static string _strMqttLogger = "";
        /// <summary>
        /// Joins the two parts of a _mapVariabili key. For example, type id 3 and variable 12 give
        /// the key "3_12".
        /// </summary>
        protected const string KEY_FIELDS_SEPARATOR = "_";

        /// <summary>
        /// Static logger shared by the static helpers and all instances. Each constructor replaces
        /// it, so the last instance built decides which logger every member uses.
        /// </summary>
        protected static NLogLogger _logger = new NLogLogger("MqttTaskBaseLogger");
        /// <summary>
        /// Holds the raw MqttOn value. Together with the derived on flag and type below, it is
        /// written in this class only by SetMqttType.
        /// </summary>
        static protected int _nMqttOn = 0;
        static protected bool _bMqttOn = false;
        static protected Utils.MQTT_TYPE _mqttType = Utils.MQTT_TYPE.NONE;
        /// <summary>
        /// Created by the first Start on this instance and kept afterwards.
        /// </summary>
        private Task _task;

        /// <summary>
        /// Stop cancels this source. The database loaders also check it so that exceptions raised
        /// once cancellation is requested are not logged as errors.
        /// </summary>
        protected CancellationTokenSource _cancellationToken;

        /// <summary>
        /// Start sets this to true after launching the task, and nothing in this class sets it back
        /// to false.
        /// </summary>
        public bool Enabled { get; private set; }

        protected static MqttTaskBase _instance;
        protected Broker.CamMESBrokerClient _broker;

        /// <summary>
        /// A bounded queue of at most 3000 packets, shared by every instance because it is static.
        /// Once it holds 3000 items, BlockingCollection.Add blocks until a consumer takes one.
        /// </summary>
        public static BlockingCollection<DALVERIA.Talrilix.DalleDexProcVar> PacketsToElab = new BlockingCollection<DALVERIA.Talrilix.DalleDexProcVar>(3000);

        /// <summary>
        /// Start clears this flag after every launch, and this class never sets it to true.
        /// </summary>
        protected bool _isCollectionsOk = false;

        /// <summary>
        /// Each of these four connection defaults is passed as the fallback to
        /// Configuration.GetValue for the matching Mqtt* key in the constructor. Port 1883 is the
        /// standard unencrypted MQTT port.
        /// </summary>
        protected string _strConnectionHost = "localhost";
        protected int _nConnectionPort = 1883;
        protected string _strClientId = "TalrilixWebService";
        protected string _strTopicPrefix = "machine_data/";

        /// <summary>
        /// Per-device cache filled by GetDispositivoData and GetMacchinaData. Any field a later
        /// load does not overwrite keeps its earlier value.
        /// </summary>
        protected MqttDispositivo _dispositivo = new MqttDispositivo();
        /// <summary>
        /// Slaves of the current device, keyed by id_slave. GetSlavesData clears and refills this
        /// map.
        /// </summary>
        protected Dictionary<int, MqttSlave> _mapSlaves = new Dictionary<int, MqttSlave>();
        /// <summary>
        /// Variable metadata keyed by type-or-slave id, the separator and the variable id.
        /// GetVariabiliData clears and refills this map.
        /// </summary>
        protected Dictionary<string, MqttVariabile> _mapVariabili = new Dictionary<string, MqttVariabile>();

        public MqttTaskBase()
        {
            // Replaces the shared static logger with one named by SetMqttType. If SetMqttType has
            // not run yet, the name is empty.
            _logger = new NLogLogger(_strMqttLogger);

            _logger.Info("MqttTaskBase >>> Costruttore");
            Enabled = false;
            // A fresh cancellation source per instance. The task itself is not created until Start
            // is called.
            _cancellationToken = new CancellationTokenSource();

            _logger.Info("MqttTaskBase >>> MqttOn:" + _nMqttOn.ToString());

            // Each setting falls back to the field's current default, so a missing key leaves the
            // value shown in the field initialiser above.
            _strConnectionHost = Configuration.Instance.GetValue("MqttConnectionHost", _strConnectionHost); 
            _logger.Info("MqttTaskBase >>> StrConnectionHost:" + _strConnectionHost);

            _nConnectionPort = Configuration.Instance.GetValue("MqttConnectionPort", _nConnectionPort); 
            _logger.Info("MqttTaskBase >>> ConnectionPort:" + _nConnectionPort.ToString());

            _strClientId = Configuration.Instance.GetValue("MqttClientId", _strClientId); 
            _logger.Info("MqttTaskBase >>> StrClientId:" + _strClientId);

            _strTopicPrefix = Configuration.Instance.GetValue("MqttTopicPrefix", _strTopicPrefix); 
            _logger.Info("MqttTaskBase >>> StrTopicPrefix:" + _strTopicPrefix);
        }

        //Avvio del task
        public void Start()
        {
            // The static on flag gates every launch, so Start does nothing unless SetMqttType
            // recognised the configured type.
            if (IsMqttOn())
            {
                // Enabled stops a second launch. Stop does not reset Enabled, so calling Start
                // again on the same instance after Stop does nothing.
                if (!Enabled)
                {
                    if (_task == null)
                    {
                        _logger.Info("Start > Lancio task");

                        // The callback only writes to the console and the log. The true argument
                        // is passed as the callback's state object, which the callback ignores.
                        _cancellationToken.Token.Register((state) =>
                        {
                            Console.WriteLine("Stop > Task cancellation token canceled");
                            _logger.Trace("Stop > Task cancellation token canceled");
                        },
                            true
                        );

                        // LongRunning asks the scheduler to give Process its own thread instead of
                        // a thread-pool thread. The token can only stop Process from beginning;
                        // once it runs, Process has to watch the token itself.
                        _task = new Task(() =>
                        {
                            Process();
                        }, _cancellationToken.Token, TaskCreationOptions.LongRunning);
                    }

                    // Starts the unstarted task. Enabled and _isCollectionsOk are updated only
                    // after Start returns, so if Start throws they keep their previous values.
                    _task.Start();
                    Enabled = true;
                    _isCollectionsOk = false;
                }
            }
            else
            {
                _logger.Info("Start > Nessun task lanciato, perche' gestione MQTT disabilitata da parametro di configurazione (MqttOn)");
            }
        }

        //Fermo il task
        public void Stop()
        {
            try
            {
                // Only signals cancellation. The task is never awaited, and the one-second sleep
                // is the only time Process gets to wind down before Stop returns.
                _cancellationToken.Cancel();
                _logger.Info("Stop > Arresto task");
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex);
            }
        }

        //Processo di lavoro del task (override)
        protected virtual void Process()
        {
        }

        /// <summary>
        /// Opens a setup-database connection, fills _mapVariabili through GetVariabiliData and
        /// disconnects in finally. Returns true only when the connection succeeded and at least one
        /// variable row was loaded.
        /// </summary>
        protected bool GetSetupDbData()
        {
            DbManagerSetup dbManagerSetup = null;
            bool bRes = false;

            try
            {
                _logger.Debug("GetSetupDbData > Si effettua recupero dati di variabili da DB");
                dbManagerSetup = new DbManagerSetup();
                if (dbManagerSetup.Connect() == true)
                {
                    bRes = GetVariabiliData(dbManagerSetup);
                }
                else
                {
                    _logger.Error("GetSetupDbData > Connessione a DB di Setup fallita");
                }
            }
            catch (Exception ex)
            {
                // Once cancellation has been requested, exceptions here are dropped without
                // logging, and the method returns false.
                if (!_cancellationToken.Token.IsCancellationRequested)
                {
                    _logger.ErrorException(ex);
                }
            }
            finally
            {
                // A failure while disconnecting is logged but does not change the result already
                // computed.
                try
                {
                    if (dbManagerSetup != null)
                    {
                        dbManagerSetup.Disconnect();
                        dbManagerSetup = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex);
                }
            }

            return bRes;
        }

        //Recupero dati di tabella Variabili
        private bool GetVariabiliData(DbManagerSetup dbManagerSetup)
        {
            IEnumerable<SelAnagVariabile> selAnagVariabili = null;
            bool bRes = false;

            try
            {
                // The map is cleared before querying, so a failed or empty query leaves it empty
                // instead of holding the previous load.
                _mapVariabili.Clear();

                selAnagVariabili = dbManagerSetup.SelAnagVariabiliQuery("SelAnagVariabili");
                if (selAnagVariabili != null)
                {
                    if (selAnagVariabili.Any())
                    {
                        foreach (var item in selAnagVariabili)
                        {
                            MqttVariabile mqttVar = new MqttVariabile();
                            mqttVar.descrizione_variabile = item.descrizione;
                            mqttVar.id_rappresentazione = item.id_rappresentazione;
                            mqttVar.flag_invio_mqtt = item.flag_invio_mqtt;

                            // For example, id_tipo_dispositivo_o_slave 5 and id_variabile 12 give
                            // the key "5_12". Dictionary.Add throws on a repeated key, and the
                            // catch below then returns false with the map only partly filled.
                            string strKey = item.id_tipo_dispositivo_o_slave + KEY_FIELDS_SEPARATOR + item.id_variabile.ToString();
                            _mapVariabili.Add(strKey, mqttVar);
                        }

                        _logger.Debug("GetVariabiliData > Recupero dati di variabili da DB OK");
                        bRes = true;
                    }
                    else
                    {
                        // An empty result counts as failure here, so GetSetupDbData also returns
                        // false.
                        _logger.Warn("GetVariabiliData > Nessuna variabile trovata in DB");
                    }
                }
                else
                {
                    _logger.Error("GetVariabiliData > Errore in esecuzione query");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex);
            }

            return bRes;
        }

        /// <summary>
        /// Loads the device, its machine and its slaves for one device key, in that order, over a
        /// single connection. Returns true only if all three loads succeed. Cleanup and the
        /// suppression of exceptions during cancellation work as in GetSetupDbData.
        /// </summary>
        protected bool GetStatoImpiantoDbData(string matrDispositivo)
        {
            DbManagerStatoImpianto dbManagerStato = null;
            bool bRes = false;

            try
            {
                _logger.Debug("GetStatoImpiantoDbData > Si effettua recupero dati di dispositivo, macchina, slave da DB");
                dbManagerStato = new DbManagerStatoImpianto();
                if (dbManagerStato.Connect() == true)
                {
                    // The device must be loaded first, because the machine lookup uses the
                    // id_macchina that this step stores in _dispositivo.
                    bRes = GetDispositivoData(dbManagerStato, matrDispositivo);
                    // The && operator short-circuits, so a device that is not found skips both the
                    // machine and the slave loads, and _mapSlaves keeps its previous contents.
                    bRes = bRes && GetMacchinaData(dbManagerStato, _dispositivo.id_macchina);
                    // GetSlavesData succeeds even when there are zero slaves, so a device with no
                    // slaves still gives true overall.
                    bRes = bRes && GetSlavesData(dbManagerStato, matrDispositivo);
                }
                else
                {
                    _logger.Error("GetStatoImpiantoDbData > Connessione a DB di stato impianto fallita");
                }
            }
            catch (Exception ex)
            {
                if (!_cancellationToken.Token.IsCancellationRequested)
                {
                    _logger.ErrorException(ex);
                }
            }
            finally
            {
                try
                {
                    if (dbManagerStato != null)
                    {
                        dbManagerStato.Disconnect();
                        dbManagerStato = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex);
                }
            }

            return bRes;
        }

        //Recupero dati di tabella Dispositivo (dispositivoWs)
        private bool GetDispositivoData(DbManagerStatoImpianto dbManagerStato, string matrDispositivo)
        {
            // Uses only the first row of SelDispositivoByMatricola and ignores any extra rows. If
            // there are no rows or the first row is null, the method returns false and leaves
            // _dispositivo unchanged.
            IEnumerable<SelDispositivo> selDispositivi = null;
            bool bRes = false;

            try
            {
                Parameter[] pars = new Parameter[] {
                    new Parameter("param_matricola_dispositivo", matrDispositivo, ParameterDirection.Input)
                };

                selDispositivi = dbManagerStato.SelDispositiviQuery("SelDispositivoByMatricola", pars);
                if (selDispositivi != null)
                {
                    if (selDispositivi.Any())
                    {
                        SelDispositivo selDispositivo = selDispositivi.First();
                        if (selDispositivo != null)
                        {
                            _dispositivo.nome_dispositivo = selDispositivo.nome;
                            _dispositivo.tipo_dispositivo = selDispositivo.tipo_dispositivo;
                            _dispositivo.progr_dispositivo = selDispositivo.progressivo;
                            _dispositivo.id_macchina = selDispositivo.id_macchina;

                            _logger.Debug("GetDispositivoData > Recupero dati di dispositivo da DB OK");
                            bRes = true;
                        }
                        else
                        {
                            _logger.Warn("GetDispositivoData > Problemi nel recupero dati di dispositivo corrispondente in DB");
                        }
                    }
                    else
                    {
                        _logger.Warn("GetDispositivoData > Nessun dispositivo corrispondente trovato in DB");
                    }
                }
                else
                {
                    _logger.Error("GetDispositivoData > Errore in esecuzione query");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex);
            }

            return bRes;
        }

        //Recupero dati di tabella Macchina
        private bool GetMacchinaData(DbManagerStatoImpianto dbManagerStato, long idMacchina)
        {
            // Follows the same pattern for the machine. The first row of SelMacchinaById sets
            // nome_macchina and progr_macchina, and zero rows give false without touching
            // _dispositivo.
            IEnumerable<SelMacchina> selMacchine = null;
            bool bRes = false;

            try
            {
                Parameter[] pars = new Parameter[] {
                    new Parameter("param_id_macchina", idMacchina, ParameterDirection.Input)
                };

                selMacchine = dbManagerStato.SelMacchineQuery("SelMacchinaById", pars);
                if (selMacchine != null)
                {
                    if (selMacchine.Any())
                    {
                        SelMacchina selMacchina = selMacchine.First();
                        if (selMacchina != null)
                        {
                            _dispositivo.nome_macchina = selMacchina.descrizione;
                            _dispositivo.progr_macchina = selMacchina.progressivo;

                            _logger.Debug("GetMacchinaData > Recupero dati di macchina da DB OK");
                            bRes = true;
                        }
                        else
                        {
                            _logger.Warn("GetMacchinaData > Problemi nel recupero dati di macchina corrispondente in DB");
                        }
                    }
                    else
                    {
                        _logger.Warn("GetMacchinaData > Nessuna macchina corrispondente trovata in DB");
                    }
                }
                else
                {
                    _logger.Error("GetMacchinaData > Errore in esecuzione query");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex);
            }

            return bRes;
        }

        //Recupero dati di tabella Slaves
        private bool GetSlavesData(DbManagerStatoImpianto dbManagerStato, string matrDispositivo)
        {
            // Unlike the other loaders, this one returns true for an empty result. Only a null
            // query result or an exception gives false.
            IEnumerable<SelSlave> selSlaves = null;
            bool bRes = false;

            try
            {
                // The map is cleared up front, so slaves from a previously loaded device never
                // remain after a failure or an empty result.
                _mapSlaves.Clear();

                Parameter[] pars = new Parameter[] {
                    new Parameter("param_matricola_dispositivo", matrDispositivo, ParameterDirection.Input)
                };

                selSlaves = dbManagerStato.SelSlavesQuery("SelSlavesDispositivo", pars);
                if (selSlaves != null)
                {
                    if (selSlaves.Any())
                    {
                        foreach (var item in selSlaves)
                        {
                            MqttSlave mqttSlave = new MqttSlave();
                            mqttSlave.tipo_slave = item.tipo_slave;
                            mqttSlave.nome_slave = item.nome_slave;

                            // Add throws on a repeated id_slave. The catch turns that into false
                            // and leaves the map partly filled.
                            _mapSlaves.Add(item.id_slave, mqttSlave);
                        }

                        _logger.Debug("GetSlavesData > Recupero dati di slaves da DB OK");
                    }
                    else
                    {
                        _logger.Debug("GetSlavesData > Nessuno slave corrispondente trovato in DB");
                    }
                    bRes = true;
                }
                else
                {
                    _logger.Error("GetSlavesData > Errore in esecuzione query");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex);
            }

            return bRes;
        }

        //Recuperatore del tipo di dispositivo MQTT
        static public void SetMqttType()
        {
            // Reads MqttOn, falling back to the current _nMqttOn value, which starts at 0, and
            // casts it to MQTT_TYPE. CUSTOMER and DIGITAL switch MQTT on, each with its own logger
            // name. Any other value switches MQTT off and leaves the logger name as it was.
            _nMqttOn = Configuration.Instance.GetValue("MqttOn", _nMqttOn);
            _mqttType = (Utils.MQTT_TYPE)_nMqttOn;

            switch (_mqttType)
            {
                case Utils.MQTT_TYPE.CUSTOMER:
                    _strMqttLogger = "MqttCustomerTaskLogger";
                    _bMqttOn = true;
                    break;

                case Utils.MQTT_TYPE.DIGITAL:
                    _strMqttLogger = "MqttDigitalTaskLogger";
                    _bMqttOn = true;
                    break;

                default:
                    _bMqttOn = false;
                    break;
            }
        }

        static public bool IsMqttOn()
        {
            return _bMqttOn;
        }

        /// <summary>
        /// Returns the type cached by the last SetMqttType call, not a fresh read of the
        /// configuration.
        /// </summary>
        static public Utils.MQTT_TYPE GetMqttType()
        {
            return _mqttType;
        }

        //Avvio tasks MQTT, in base al tipo di dispositivo MQTT impostato
        static public bool StartMqttTask()
        {
            // Starts the singleton that matches the cached type. Returns true only for CUSTOMER or
            // DIGITAL when Start returns without throwing. For those two types SetMqttType has
            // already set the on flag, so Start actually launches the task.
            bool bRes = false;

            try
            {
                switch (GetMqttType())
                {
                    case Utils.MQTT_TYPE.CUSTOMER:
                        MqttCustomerTask.Instance.Start();
                        _logger.Info("StartMqtt > Task MQTT avviato: MqttCustomerTask");
                        bRes = true;
                        break;

                    case Utils.MQTT_TYPE.DIGITAL:
                        MqttDigitalTask.Instance.Start();
                        _logger.Info("StartMqtt > Task MQTT avviato: MqttDigitalTask");
                        bRes = true;
                        break;

                    default:
                        _logger.Warn("StartMqtt > Nessun task MQTT riconosciuto abilitato");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from obtaining or starting the subclass instance is logged here
                // and turns into a false result.
                _logger.Error("StartMqtt > ECCEZIONE in avvio task MQTT: " + ex);
            }

            return bRes;
        }

        //Arresto task MQTT, in base al tipo di dispositivo MQTT impostato
        static public bool StopMqttTask()
        {
            // Mirrors StartMqttTask by calling Stop on the matching singleton. Returns true only
            // for a known type. Stop catches its own exceptions, so this catch mainly covers
            // obtaining the instance and the logging calls.
            bool bRes = false;

            try
            {
                switch (GetMqttType())
                {
                    case Utils.MQTT_TYPE.CUSTOMER:
                        MqttCustomerTask.Instance.Stop();
                        _logger.Info("StopMqttTask > Task MQTT arrestato: MqttCustomerTask");
                        bRes = true;
                        break;

                    case Utils.MQTT_TYPE.DIGITAL:
                        MqttDigitalTask.Instance.Stop();
                        _logger.Info("StopMqttTask > Task MQTT arrestato: MqttDigitalTask");
                        bRes = true;
                        break;

                    default:
                        _logger.Warn("StopMqttTask > Nessun task MQTT riconosciuto abilitato");
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("StopMqttTask > ECCEZIONE in arresto task MQTT: " + ex);
            }

            return bRes;
        }
    }
}
