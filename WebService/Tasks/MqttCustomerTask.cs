/*
 * Drains a queue of device packets and republishes their variables as JSON messages on an MQTT
 * broker. Process runs until the inherited cancellation source fires. On each pass it first makes
 * sure the setup lookups from the database and the broker publisher exist, and if either is
 * missing it waits and retries. Otherwise it takes one packet and resolves the device by its code.
 * For every slave block it then resolves a type and a name, looks up each variable by type and id,
 * and publishes those whose send flag is set. The logger, lookup maps, _dispositivo and broker are
 * inherited members that are read here only after the setup calls succeed.
 */
using DALVERIA.Talrilix;
using FenriRio.Core;
using FenriRio.Core.Logging;
using System;
using System.Globalization;
using System.Threading;
using WebService.Broker;
using WebService.Utilities;

namespace WebService.Tasks
{
    /// <summary>
    /// Singleton task: the constructor is private, so Instance is the only way to obtain it.
    /// </summary>
    public class MqttCustomerTask : MqttTaskBase
    {
        #region Singleton

        /// <summary>
        /// Creates the task on first access and hands back the same object afterwards, casting the
        /// stored _instance back to this type.
        /// </summary>
        public static MqttCustomerTask Instance
        {
            get
            {
                if (null == _instance)
                {
                    _instance = new MqttCustomerTask();
                }
                return (MqttCustomerTask)_instance;
            }
        }

        /// <summary>
        /// Only logs creation and the thread's current culture. That culture is the one int.Parse
        /// uses in Process, because no format provider is passed there.
        /// </summary>
        private MqttCustomerTask()
        {
            _logger.Info("MqttCustomerTask >>> Costruttore");

            CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
            _logger.Info("MqttCustomerTask >>> Culture info: " + ci.DisplayName);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Worker loop in which each pass either retries initialisation after a one-second wait or
        /// handles exactly one packet. The token is checked only at the top of each pass, so a pass
        /// already under way runs to its end or to an exception.
        /// </summary>
        protected override void Process()
        {
            string logDetails = "";

            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                try
                {
                    // recupera dati da usare: devono essere ricaricati spesso, per rilevare eventuali cambiamenti:
                    // se fallisce, riprova
                    if (!_isCollectionsOk)
                    {
                        _logger.Info("Process > /-------- Necessario recuperare da DB dati utilizzati per creazione messaggi Mqtt --------/");
                        // GetSetupDbData loads the slave and variable lookups used below. This
                        // method stores its result and never sets _isCollectionsOk back to false,
                        // so after one success the data is not fetched again here.
                        _isCollectionsOk = GetSetupDbData();
                        if (_isCollectionsOk)
                        {
                            _logger.Info("Process > Recupero dati da DB andato a buon fine. Si procede");
                        }
                    }

                    // se necessario, inizializza publisher mqtt
                    if (_broker == null)
                    {
                        _logger.Info($"Process > Si inizializza publisher su broker Mqtt");
                        // If BuildPublisher leaves _broker null, the check below takes the
                        // one-second retry branch and this block runs again on the next pass.
                        _broker = CamMESBrokerClient.BuildPublisher(_strClientId, _strConnectionHost, _nConnectionPort);
                    }

                    if (_isCollectionsOk && 
                        _broker != null)
                    {
                        // estrae (in attesa...) messaggio dalveria da spedire  
                        _logger.Trace("Process > Si verifica se presente pacchetto da elaborare in coda");
                        // Waits for the next packet and removes it from the queue. An exception
                        // later in the pass therefore loses the packet without resending it. If
                        // the wait ends because of cancellation, the catch below stays silent.
                        DalleDexProcVar dalveriaMessage = PacketsToElab.Take(_cancellationToken.Token);

                        logDetails = $" > Dati significativi pacchetto da elaborare: " +
                            $"matricola_dispositivo={dalveriaMessage.DeviceIdCode}, ts_invio={dalveriaMessage.TimeStamp} ({DateTimeUtils.TimestampToDateTime((ulong)dalveriaMessage.TimeStamp)})";
                        _logger.Trace("Process" + logDetails);

                        //dalveria talrilix msg OK
                        if (GetStatoImpiantoDbData(dalveriaMessage.DeviceIdCode))
                        {
                            // Reached only when GetStatoImpiantoDbData returned true for this
                            // device code. From here on, _dispositivo supplies the device and
                            // machine for the whole packet; a false result only logs the code and
                            // drops the packet.
                            logDetails = $" > nome_dispositivo={_dispositivo.nome_dispositivo}, tipo_dispositivo={_dispositivo.tipo_dispositivo}, id_macchina={_dispositivo.id_macchina}, nome_macchina={_dispositivo.nome_macchina}";
                            _logger.Trace("Process" + logDetails);

                            // si cicla slave per slave, dando preventiva info su eventuali problemi di trattamento
                            // init var
                            for (int i = 0; i < dalveriaMessage.SlaveVars.Length; i++)
                            {
                                // Both stay null unless a slave or the master is resolved. A null
                                // type below makes the code skip every variable in this block.
                                string tipo_dispositivo_o_slave = null;
                                string nome_dispositivo_o_slave = null;
                                // NumberStyles.Integer accepts surrounding whitespace and a
                                // leading sign, so " 3 " gives 3. Non-integer or out-of-range text
                                // throws, and the outer catch then abandons the remaining slaves
                                // and variables of the packet. Any id of 0 or below, negatives
                                // included, takes the master branch.
                                int id_slave = int.Parse(dalveriaMessage.SlaveVars[i].slaveId, NumberStyles.Integer);

                                // id_slave=0 -> dati device: quindi si recuperano tipo e nome device
                                if (id_slave > 0)
                                {
                                    MqttSlave mqttSlave;
                                    // Slaves are found by numeric id alone; the device code plays
                                    // no part in this lookup.
                                    if (_mapSlaves.TryGetValue(id_slave, out mqttSlave))
                                    {
                                        logDetails = $" > slaveId={id_slave.ToString()}, tipo_slave={mqttSlave.tipo_slave}, nome_slave={mqttSlave.nome_slave}";
                                        _logger.Trace("Process" + logDetails);

                                        tipo_dispositivo_o_slave = mqttSlave.tipo_slave;
                                        nome_dispositivo_o_slave = mqttSlave.nome_slave;
                                    }
                                    else
                                    {
                                        // The type stays null, so this slave's variables are
                                        // skipped below with a warning.
                                        logDetails = $" > Nessuno slave trovato in collection per matricola {dalveriaMessage.DeviceIdCode} e slave {id_slave}";
                                        _logger.Warn("Process" + logDetails);
                                    }
                                }
                                else
                                {
                                    logDetails = $" > Slave master";
                                    _logger.Trace("Process" + logDetails);

                                    // The master block uses the device's own type and name, so its
                                    // variables are keyed by the device type.
                                    tipo_dispositivo_o_slave = _dispositivo.tipo_dispositivo;
                                    nome_dispositivo_o_slave = _dispositivo.nome_dispositivo;
                                }

                                // dispositivo_o_slave definito
                                if (tipo_dispositivo_o_slave != null)
                                {
                                    // si cicla variabile per variabile, creando e spedendo msg informativo secondo opportuna modalità
                                    for (int v = 0; v < dalveriaMessage.SlaveVars[i].variables.Length; v++)
                                    {
                                        // Parsed under the same rules as the slave id, and a
                                        // failure here also drops the rest of the packet.
                                        int id_variabile = int.Parse(dalveriaMessage.SlaveVars[i].variables[v].varId, NumberStyles.Integer);
                                        // Variable definitions are keyed by type and id joined
                                        // with an underscore, so type "Bis" with variable 12 looks
                                        // up "Bis_12".
                                        string key_for_mapVar = tipo_dispositivo_o_slave + "_" + id_variabile.ToString();

                                        MqttVariabile mqttVariabile;
                                        if (_mapVariabili.TryGetValue(key_for_mapVar, out mqttVariabile))
                                        {
                                            logDetails = $" > variabile={key_for_mapVar}, tipo_variabile={mqttVariabile.descrizione_variabile}, var_value={dalveriaMessage.SlaveVars[i].variables[v].varValue}";
                                            _logger.Trace("Process" + logDetails);

                                            // Only variables whose flag equals Utils.DB_FLAG_TRUE
                                            // are published. Any other value is logged at debug
                                            // level and skipped.
                                            if (mqttVariabile.flag_invio_mqtt == Utils.DB_FLAG_TRUE)
                                            {
                                                // A fresh message is built for each variable. It
                                                // carries the packet timestamp, machine name, device
                                                // code, device type and name, slave id, the resolved
                                                // type and name, the variable id and the raw value.
                                                MsgMqttCustomer mqttMsg = new MsgMqttCustomer();
                                                mqttMsg.PrepareMsg(
                                                    dalveriaMessage.TimeStamp,
                                                    _dispositivo.nome_macchina,
                                                    dalveriaMessage.DeviceIdCode,
                                                    _dispositivo.tipo_dispositivo,
                                                    _dispositivo.nome_dispositivo,
                                                    id_slave,
                                                    tipo_dispositivo_o_slave,
                                                    nome_dispositivo_o_slave,
                                                    id_variabile,
                                                    dalveriaMessage.SlaveVars[i].variables[v].varValue
                                                    );

                                                string jsonMessage = mqttMsg.ToJson();
                                                // The topic is the configured prefix followed by the
                                                // machine name, so every variable of a packet goes
                                                // to the same topic.
                                                string topicPrefix = _strTopicPrefix + _dispositivo.nome_macchina;

                                                logDetails = $" > Invio messaggio Mqtt a topic {topicPrefix}:{jsonMessage}";
                                                _logger.Trace("Process" + logDetails);

                                                // A false result is only logged: the message is not
                                                // retried, and the loop goes on with the next
                                                // variable.
                                                if (_broker.PublishMessage(topicPrefix, jsonMessage))
                                                {
                                                    logDetails = $" > Invio messaggio Mqtt effettuato";
                                                    _logger.Trace("Process" + logDetails);
                                                }
                                                else
                                                {
                                                    logDetails = $" > Problemi nell'invio messaggio Mqtt";
                                                    _logger.Error("Process" + logDetails);
                                                }
                                            }
                                            else
                                            {
                                                logDetails = $" > Variabile con ID {id_variabile} per tipo disp/slave {tipo_dispositivo_o_slave} non da inviare";
                                                _logger.Debug("Process" + logDetails);
                                            }
                                        }
                                        else
                                        {
                                            logDetails = $" > Nessuna variabile trovata in collection per tipo disp/slave {tipo_dispositivo_o_slave} e ID variabile {id_variabile}";
                                            _logger.Warn("Process" + logDetails);
                                        }
                                    }
                                }
                                else
                                {
                                    logDetails = $" > Non recuperato tipo slave/dispositivo";
                                    _logger.Warn("Process" + logDetails);
                                }
                            }
                        }
                        else
                        {
                            logDetails = $" > Non trovato in DB dispositivo (o macchina a cui appartiene) con matricola {dalveriaMessage.DeviceIdCode}";
                            _logger.Warn("Process" + logDetails);
                        }
                    }
                    else
                    {
                        _logger.Warn("Process > Inizializzazioni (recupero dati da DB e creazione publisher su broker Mqtt) non andate a buon fine. Si ritenta");
                        // Reached when setup data or the publisher is missing, and the one-second
                        // pause keeps the retry from spinning. Thread.Sleep does not watch the
                        // token, so cancellation is noticed only after the pause.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are reported only while the task is still running, so one raised
                    // by a cancelled wait is not logged. The loop then checks the token and either
                    // stops or starts the next pass.
                    if (!_cancellationToken.Token.IsCancellationRequested)
                    {
                        _logger.ErrorException(ex);
                    }
                }
            }
        }

        #endregion
    }
}
