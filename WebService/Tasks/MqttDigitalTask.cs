/*
 * Drains a queue of device packets and publishes each known variable as a JSON message that
 * carries either text or a number. Process loops until cancelled. On each pass it ensures the
 * setup lookups and the MQTT publisher exist, takes one packet and resolves the device. For each
 * slave block it then derives three values: a raw type code, a display name via
 * GetNomeTipoDispSlave, and an id. The raw code keys the variable lookup and the display name goes
 * into the message. The variable's representation id decides whether the value is sent as text or
 * converted to a double, and the configured read clock is attached to every message.
 */
using DALVERIA.Talrilix;
using FenriRio.Core;
using FenriRio.Core.Logging;
using System;
using System.Globalization;
using WebService.Broker;
using WebService.Utilities;

namespace WebService.Tasks
{
    /// <summary>
    /// Singleton task that publishes per-variable messages using readable type names and a
    /// configured read clock.
    /// </summary>
    public class MqttDigitalTask : MqttTaskBase
    {
        #region Fields
        /// <summary>
        /// Read clock in milliseconds, 1000 unless configuration overrides it in the constructor;
        /// every published message carries it.
        /// </summary>
        private int _nMSecReadClock = 1000;
        #endregion


        #region Singleton

        /// <summary>
        /// Creates the task on first access and returns the same object afterwards, casting the
        /// stored _instance to this type.
        /// </summary>
        public static MqttDigitalTask Instance
        {
            get
            {
                if (null == _instance)
                {
                    _instance = new MqttDigitalTask();
                }
                return (MqttDigitalTask)_instance;
            }
        }

        private MqttDigitalTask()
        {
            _logger.Info("MqttDigitalTask >>> Costruttore");

            CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
            _logger.Info("MqttDigitalTask >>> Culture info: " + ci.DisplayName);

            // Looks up "MqttReadClock", passing the current 1000 as the fallback, so a missing
            // setting keeps the default.
            _nMSecReadClock = Utilities.Configuration.Instance.GetValue<int>("MqttReadClock", _nMSecReadClock);
            _logger.Info("MqttDigitalTask >>> MSecReadClock:" + _nMSecReadClock.ToString());
        }

        #endregion

        #region Methods

        /// <summary>
        /// Worker loop in which each pass either retries initialisation after a one-second wait or
        /// handles exactly one packet. Cancellation is checked only at the top of each pass.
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
                        // Stores the setup result. Since nothing here resets _isCollectionsOk to
                        // false, the lookups are loaded at most once by this method after a
                        // success.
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
                        // If BuildPublisher leaves _broker null, the next check takes the retry
                        // branch and this runs again on the next pass.
                        _broker = CamMESBrokerClient.BuildPublisher(_strClientId, _strConnectionHost, _nConnectionPort);
                    }

                    if (_isCollectionsOk &&
                        _broker != null)
                    {
                        // estrae (in attesa...) messaggio dalveria da spedire  
                        _logger.Trace("Process > Si verifica se presente pacchetto da elaborare in coda");
                        // Waits for and removes the next packet, so an exception later in the pass
                        // loses it without resending. A wait cut short by cancellation is not
                        // logged by the catch.
                        DalleDexProcVar dalveriaMessage = PacketsToElab.Take(_cancellationToken.Token);

                        logDetails = $" > Dati significativi pacchetto da elaborare: " +
                            $"matricola_dispositivo={dalveriaMessage.DeviceIdCode}, ts_invio={dalveriaMessage.TimeStamp} ({DateTimeUtils.TimestampToDateTime((ulong)dalveriaMessage.TimeStamp)})";
                        _logger.Trace("Process" + logDetails);

                        //dalveria talrilix msg OK
                        if (GetStatoImpiantoDbData(dalveriaMessage.DeviceIdCode))
                        {
                            // Reached only when GetStatoImpiantoDbData returned true; _dispositivo
                            // then describes the device and machine for the whole packet.
                            logDetails = $" > nome_dispositivo={_dispositivo.nome_dispositivo}, tipo_dispositivo={_dispositivo.tipo_dispositivo}, progr_dispositivo={_dispositivo.progr_dispositivo}, id_macchina={_dispositivo.id_macchina}, nome_macchina={_dispositivo.nome_macchina}, progr_macchina={_dispositivo.progr_macchina}";
                            _logger.Trace("Process" + logDetails);

                            // si cicla slave per slave, dando preventiva info su eventuali problemi di trattamento
                            // init var
                            for (int i = 0; i < dalveriaMessage.SlaveVars.Length; i++)
                            {
                                // Holds the raw type code, which keys the variable lookup; its
                                // null check decides whether the block is processed at all.
                                string macrotipo_dispositivo_o_slave = null;
                                // Display name from GetNomeTipoDispSlave, which is what the
                                // message carries.
                                string tipo_dispositivo_o_slave = null;
                                // Id sent in the message: the slave number for slaves,
                                // progr_dispositivo for the master. It stays 0 only when the slave
                                // lookup fails, in which case the block is skipped anyway.
                                int slave_or_disp_id = 0;

                                // NumberStyles.Integer allows surrounding whitespace and a sign.
                                // Ids of 0 or below, negatives included, are treated as the
                                // master, and non-integer text throws and abandons the rest of the
                                // packet.
                                int id_slave = int.Parse(dalveriaMessage.SlaveVars[i].slaveId, NumberStyles.Integer);

                                // id_slave=0 -> dati device: quindi si recuperano tipo e nome device
                                if (id_slave > 0)
                                {
                                    MqttSlave mqttSlave;
                                    // Slaves are looked up by numeric id only, independent of the
                                    // device code.
                                    if (_mapSlaves.TryGetValue(id_slave, out mqttSlave))
                                    {
                                        logDetails = $" > slaveId={id_slave.ToString()}, tipo_slave={mqttSlave.tipo_slave}, nome_tipo_slave={GetNomeTipoDispSlave(mqttSlave.tipo_slave)}";
                                        _logger.Trace("Process" + logDetails);

                                        macrotipo_dispositivo_o_slave = mqttSlave.tipo_slave;
                                        // An unrecognised code still yields "-" here, so only the
                                        // raw code, never the display name, can make the block be
                                        // skipped.
                                        tipo_dispositivo_o_slave = GetNomeTipoDispSlave(mqttSlave.tipo_slave);
                                        slave_or_disp_id = id_slave;
                                    }
                                    else
                                    {
                                        logDetails = $" > Nessuno slave trovato in collection per matricola {dalveriaMessage.DeviceIdCode} e slave {id_slave}";
                                        _logger.Warn("Process" + logDetails);
                                    }
                                }
                                else
                                {
                                    logDetails = $" > Slave master";
                                    _logger.Trace("Process" + logDetails);

                                    macrotipo_dispositivo_o_slave = _dispositivo.tipo_dispositivo; 
                                    tipo_dispositivo_o_slave = GetNomeTipoDispSlave(_dispositivo.tipo_dispositivo);
                                    // For the master the message id is the device's
                                    // progr_dispositivo rather than the parsed slave id of 0.
                                    slave_or_disp_id = _dispositivo.progr_dispositivo;
                                }

                                // dispositivo_o_slave definito
                                if (macrotipo_dispositivo_o_slave != null)
                                {
                                    // si cicla variabile per variabile, creando e spedendo msg informativo secondo opportuna modalità
                                    for (int v = 0; v < dalveriaMessage.SlaveVars[i].variables.Length; v++)
                                    {
                                        // Same parsing rules as the slave id; a failure drops the
                                        // remaining variables and slaves of the packet.
                                        int id_variabile = int.Parse(dalveriaMessage.SlaveVars[i].variables[v].varId, NumberStyles.Integer);
                                        // The key uses the raw code, not the display name: "Bis"
                                        // with variable 12 looks up "Bis_12", while the message
                                        // shows "Double pilot".
                                        string key_for_mapVar = macrotipo_dispositivo_o_slave + "_" + id_variabile.ToString();

                                        MqttVariabile mqttVariabile;
                                        // No send flag is checked here, so every variable found in
                                        // the lookup is published; those not found are only warned
                                        // about.
                                        if (_mapVariabili.TryGetValue(key_for_mapVar, out mqttVariabile))
                                        {
                                            logDetails = $" > variabile={key_for_mapVar}, tipo_variabile={mqttVariabile.descrizione_variabile}, var_value={dalveriaMessage.SlaveVars[i].variables[v].varValue}";
                                            _logger.Trace("Process" + logDetails);

                                            MsgMqttDigital mqttMsg = new MsgMqttDigital();

                                            //var con formato stringa
                                            if (mqttVariabile.id_rappresentazione == Utils.VAR_ID_RAPPRESENTAZIONE_STRING)
                                            {
                                                // Text representation sends the raw value and
                                                // Double.NaN in the numeric slot. The device type
                                                // passes through GetNomeTipoDispSlave, so the
                                                // machine's device is also sent by display name.
                                                mqttMsg.PrepareMsg(
                                                    dalveriaMessage.TimeStamp,
                                                    _nMSecReadClock,
                                                    _dispositivo.nome_macchina,
                                                    GetNomeTipoDispSlave(_dispositivo.tipo_dispositivo),
                                                    _dispositivo.progr_macchina,
                                                    tipo_dispositivo_o_slave,
                                                    slave_or_disp_id,
                                                    mqttVariabile.descrizione_variabile,
                                                    dalveriaMessage.SlaveVars[i].variables[v].varValue,
                                                    Double.NaN
                                                    );
                                            }
                                            // var con formato numerico
                                            else
                                            {
                                                mqttMsg.PrepareMsg(
                                                    dalveriaMessage.TimeStamp,
                                                    _nMSecReadClock,
                                                    _dispositivo.nome_macchina,
                                                    GetNomeTipoDispSlave(_dispositivo.tipo_dispositivo),
                                                    _dispositivo.progr_macchina,
                                                    tipo_dispositivo_o_slave,
                                                    slave_or_disp_id,
                                                    mqttVariabile.descrizione_variabile,
                                                    null,
                                                    Convert.ToDouble(dalveriaMessage.SlaveVars[i].variables[v].varValue)
                                                    );
                                            }

                                            string jsonMessage = mqttMsg.ToJson();
                                            // The prefix plus the machine name gives one topic per
                                            // machine for all variables of the packet.
                                            string topicPrefix = _strTopicPrefix + _dispositivo.nome_macchina;

                                            logDetails = $" > Invio messaggio Mqtt a topic {topicPrefix}:{jsonMessage}";
                                            _logger.Trace("Process" + logDetails);

                                            // A failed publish is logged as an error and not
                                            // retried; processing moves to the next variable.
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
                                            logDetails = $" > Nessuna variabile trovata in collection per tipo disp/slave {macrotipo_dispositivo_o_slave} e ID variabile {id_variabile}";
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
                        // The one-second pause keeps a failing setup from spinning. Thread.Sleep
                        // ignores the token, so a stop request waits out the pause.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged only while the task is running, which hides the exception
                    // from a cancelled wait. The loop then re-checks the token.
                    if (!_cancellationToken.Token.IsCancellationRequested)
                    {
                        _logger.ErrorException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a type code to the display name placed in messages. Matching is exact and
        /// case-sensitive, so "DSer" gives "Multipolar Series D" but "dser" gives "-".
        /// </summary>
        string GetNomeTipoDispSlave(string tipo_disp_o_slave)
        {
            string strTipoDispSlave;

            switch (tipo_disp_o_slave)
            {
                case "Bis":
                    strTipoDispSlave = "Double pilot";
                    break;
                case "DSer":
                    strTipoDispSlave = "Multipolar Series D";
                    break;
                case "Drcs":
                    strTipoDispSlave = "Drive";
                    break;
                case "Mon":
                    strTipoDispSlave = "Single Pilot";
                    break;
                case "Pred":
                    strTipoDispSlave = "Predictive plugin";
                    break;
                case "RegP":
                    strTipoDispSlave = "Series PR1";
                    break;

                // Unknown codes end here, and so does a null code, because a switch on a null
                // string matches no case label.
                default:
                    strTipoDispSlave = "-";
                    break;
            }

            return strTipoDispSlave;
        }

        #endregion
    }
}
