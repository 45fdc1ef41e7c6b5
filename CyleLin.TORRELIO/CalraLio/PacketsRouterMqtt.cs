/*
 * Turns raw UVIX serial text into JSON and publishes it over MQTT. ManageFmMessages scans an
 * incoming string for "$F" fast mode frames. ExtractFastModeFromMsg cuts each frame using its
 * length field, and EnqueueMessage strips the framing, converts the frame with
 * ConvertFastModeMsgToJson and queues the JSON with its device number. A background loop started
 * by Start drains that queue, and Publish sends each item to uvix/fastmode/<device number>,
 * connecting on demand. Broker address, port and client id come from app settings and are shared
 * by the one instance that GetInstance returns.
 */
using MQTTnet;
using Newtonsoft.Json;
using FenriRio.Core.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalraLio
{
    /// <summary>
    /// One decoded variable. Id is taken from a single body byte, so it stays within 0 to 255.
    /// Value holds the next 4 bytes as 8 uppercase hex digits: on a little-endian machine, bytes 2A
    /// 00 00 00 give "0000002A".
    /// </summary>
    internal class OpenFrVariables
    {
        public ushort Id { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// Shape of the JSON payload published for each fast mode frame. VariablesList is written under
    /// the key "Variables", giving
    /// {"DeviceNumber":..,"SystemTick":..,"SlaveID":..,"Variables":[{"Id":..,"Value":..}]}.
    /// </summary>
    internal class UvixFastMode
    {
        public string DeviceNumber { get; set; }
        public uint SystemTick { get; set; }
        public ushort SlaveID { get; set; }

        [JsonProperty("Variables")] public List<OpenFrVariables> VariablesList { get; set; }

        /// <summary>
        /// Starts with an empty list so the parser can add to it directly, and a frame with no
        /// variables serializes as an empty array rather than null.
        /// </summary>
        public UvixFastMode()
        {
            VariablesList = new List<OpenFrVariables>();
        }
    }
    public class PacketsRouterMqtt
    {
        const string BROKER_DEFAULT_ADDRESS = "127.0.0.1";
        const int BROKER_DEFAULT_PORT = 1883;
        const string BROKER_DEFAULT_CLIENT_ID = "GatewayUsb-1";
        const string CONF_MQTT_ADDRESS = "Mqtt_Address";
        const string CONF_MQTT_PORT = "Mqtt_Port";
        const string CONF_MQTT_CLIENT_ID = "Mqtt_ClientId";
        /// <summary>
        /// Frame layout after "$F" is 17 device number characters, then 4 decimal digits giving the
        /// body length, then the body. UVIX_MSG_TYPE_LENGTH counts the 2 characters of "$F" when
        /// ExtractFastModeFromMsg measures a frame.
        /// </summary>
        const UInt16 DEVICE_NUMBER_LENGTH = 17;
        const UInt16 UVIX_MSG_BODY_LENGTH = 4;
        const UInt16 UVIX_MSG_TYPE_LENGTH = 2;
        /// <summary>
        /// Code page 437 maps every character to one byte, so character offsets in the string equal
        /// byte offsets in the converted array, and binary fields can be read at text positions.
        /// </summary>
        const int ASCII_EXTENDED_CODE_PAGE = 437;

        private string _brokerIpAddress = BROKER_DEFAULT_ADDRESS;
        private int _brokerPort = BROKER_DEFAULT_PORT;
        private string _clientId = BROKER_DEFAULT_CLIENT_ID;
        /// <summary>
        /// Items are (JSON payload, device number). EnqueueMessage adds them on the caller's thread
        /// and MsgPublisher removes them on its own, so the queue has to be a concurrent one.
        /// </summary>
        private ConcurrentQueue<Tuple<string, string>> _queuePublisher = new ConcurrentQueue<Tuple<string, string>>();
        /// <summary>
        /// Payloads seen recently, used only to log duplicates. It is emptied each time it reaches
        /// 500 entries.
        /// </summary>
        private HashSet<string> _queueUniqueMessages = new HashSet<string>();
        private IMqttClient _mqttClient;
        private Task _taskMqtt;
        private CancellationTokenSource _ctsTokenSource;
        private const string LOGGER = "PacketsRouterLoggerMqtt";
        private NLogLogger _logger;
        /// <summary>
        /// Set by Start and cleared by Stop. ReloadBrokerConfig reads it to decide whether to
        /// restart the publisher.
        /// </summary>
        private Boolean _started = false;
        private const string PUBLISH_TOPIC_PREFIX = "uvix/fastmode";
        #region SINGLETON
        private static PacketsRouterMqtt _singleton = null;
        private static Object _lock = new Object();

        /// <summary>
        /// App settings are read once here. Later changes need ReloadBrokerConfig or the Change
        /// methods, and they take effect only when Publish next connects.
        /// </summary>
        private PacketsRouterMqtt()
        {
            _mqttClient = new MqttClientFactory().CreateMqttClient();
            _logger = new NLogLogger(LOGGER);
            _logger.Warn($"PacketsRouterMqtt constructor: _queuePublisher hashcode = {_queuePublisher.GetHashCode()}");
            ReadConfigParams();
        }
        #endregion

        /// <summary>
        /// Locks on every call, so concurrent first calls still create one instance. All callers
        /// then share the queue, the client and the publisher task.
        /// </summary>
        public static PacketsRouterMqtt GetInstance()
        {

            lock (_lock)
            {
                if (_singleton == null)
                {
                    _singleton = new PacketsRouterMqtt();
                }
            }
            return _singleton;
        }

        public void Start()
        {
            try
            {
                // _taskMqtt works as the started marker: a second Start while it is set only logs.
                if (_taskMqtt == null)
                {
                    // This must exist before the loop starts, because MsgPublisher reads its token
                    // on its first line.
                    _ctsTokenSource = new CancellationTokenSource();
                    // StartNew with an async delegate returns a Task<Task>. Unwrap yields a task
                    // that completes only when the loop itself exits, and that is what Stop waits
                    // on.
                    _taskMqtt = System.Threading.Tasks.Task.Factory.StartNew(() => MsgPublisher(), TaskCreationOptions.LongRunning).Unwrap();

                    _started = true;
                    _logger.Info($"Publisher Task started");
                }
                else
                {
                    _logger.Info($"Publisher Task already started!");
                }
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }
        }

        public void Stop()
        {

            try
            {
                if (_taskMqtt != null)
                {
                    // The order is: cancel the loop, wait at most 2000 ms for it, then disconnect.
                    // The finally block clears _taskMqtt even if a step throws, so a later Start
                    // can create a new loop. Queued messages are kept and are sent after the next
                    // Start.
                    _ctsTokenSource.Cancel();
                    _taskMqtt.Wait(2000);
                    _mqttClient.DisconnectAsync().Wait();
                }
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }
            finally
            {
                _started = false;
                _taskMqtt = null;
                _logger.Info($"Publisher Task stopped");
            }
        }

        /// <summary>
        /// Polls the queue. It pauses 1 ms after each send and 200 ms when the queue is empty, so
        /// cancellation is noticed within about 200 ms plus one publish. The result of Publish is
        /// not checked, so a message that fails is not queued again. An exception that escapes the
        /// loop ends it for good.
        /// </summary>
        private async Task MsgPublisher()
        {
            CancellationToken token = _ctsTokenSource.Token;
            try
            {
                while (true)
                {

                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    Tuple<string, string> tpPublish = new Tuple<string, string>("", "");

                    if (_queuePublisher.TryDequeue(out tpPublish))
                    {
                        await Publish(tpPublish.Item1, tpPublish.Item2);
                        Thread.Sleep(1);
                    }
                    else
                    {
                        Thread.Sleep(200);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }
        }

        /// <summary>
        /// Returns the MQTT publish reason code as an int, or -1 when no connection could be made
        /// or an exception was logged. While disconnected, it builds options from the current
        /// fields and connects first, so changed broker settings apply only on such a reconnect.
        /// </summary>
        private async Task<int> Publish(string jsonMsg, string deviceNumber)
        {
            Int32 publishResult = -1;
            string dynamicTopic = String.Empty;
            try
            {
                if (!_mqttClient.IsConnected)
                {
                    var options = new MqttClientOptionsBuilder()
                    .WithClientId(_clientId)
                    .WithTcpServer(_brokerIpAddress, _brokerPort)
                    .Build();

                    var cr = await _mqttClient.ConnectAsync(options, CancellationToken.None); // Since 3.0.5 with CancellationToken

                    _logger.Info($"MQTT Connect result={cr.ResultCode}");
                }

                if (_mqttClient.IsConnected)
                {
                    //  open FAST MODE publish
                    dynamicTopic = $"{PUBLISH_TOPIC_PREFIX}/{deviceNumber}";

                    // Sent at QoS 0 (at most once): at this level the broker sends no
                    // acknowledgement.
                    var message = new MqttApplicationMessageBuilder()
                    .WithTopic(dynamicTopic)
                    .WithPayload(jsonMsg)
                    .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                    .Build();

                    // Since 3.0.5 with CancellationToken
                    var pr = await _mqttClient.PublishAsync(message, CancellationToken.None);

                    publishResult = (int)pr.ReasonCode;

                    _logger.Info("Publishing msg result=" + pr.ReasonCode.ToString() + ", Topic=" + dynamicTopic);
                    _logger.Trace(jsonMsg);
                }

            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }

            return publishResult;
        }

        /// <summary>
        /// Each setting is read in its own try block. A bad value for one, such as a non-numeric
        /// port that makes Convert.ToInt32 throw, leaves that field at its previous value, and the
        /// other settings are still read. A missing key falls back to the default constant.
        /// </summary>
        private void ReadConfigParams()
        {
            try
            {
                _brokerIpAddress = ConfigurationManager.AppSettings[CONF_MQTT_ADDRESS] ?? BROKER_DEFAULT_ADDRESS;
                _logger.Info($"Read config: broker address={_brokerIpAddress}");
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }

            try
            {
                _brokerPort = Convert.ToInt32(ConfigurationManager.AppSettings[CONF_MQTT_PORT] ?? BROKER_DEFAULT_PORT.ToString());
                _logger.Info($"Read config: broker port={_brokerPort}");
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }

            try
            {
                _clientId = ConfigurationManager.AppSettings[CONF_MQTT_CLIENT_ID] ?? BROKER_DEFAULT_CLIENT_ID;
                _logger.Info($"Read config: client id={_clientId}");
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }

        }

        /// <summary>
        /// Expects one complete frame: "$F", the 17-character device number, the 4-digit length,
        /// the body, then "#". Input without that start and end is logged and dropped. A string
        /// shorter than 2 characters makes Substring throw, which is caught and logged. A frame
        /// whose conversion returns an empty string is dropped.
        /// </summary>
        public void EnqueueMessage(string msg)
        {
            try
            {
                if (msg.Substring(0, 2) == "$F" && msg.Substring(msg.Length - 1, 1) == "#")
                {
                    // Removes the trailing '#' and then the leading "$F", leaving the device
                    // number at offset 0 as ConvertFastModeMsgToJson expects.
                    var p = msg.Substring(0, msg.Length - 1);
                    p = p.Substring(2);

                    //UVIX device number is the first part of the msg
                    var uvixDeviceNumber = p.Substring(0, DEVICE_NUMBER_LENGTH);

                    // json builder
                    var payload = ConvertFastModeMsgToJson(p);
                    if (payload.Length == 0)
                        return; // not converted: nothing to publish

                    // The payload is enqueued before the duplicate check, so a repeated payload is
                    // still published; the check only logs it.
                    _queuePublisher.Enqueue(new Tuple<string, string>(payload, uvixDeviceNumber));

                    if (!_queueUniqueMessages.Add(payload))
                    {
                        _logger.Error($"Fast Mode message DOUBLE!! " + payload);
                    }

                    // Clearing at 500 bounds the set's size, so a duplicate is detected only
                    // against payloads seen since the last clear.
                    if (_queueUniqueMessages.Count >= 500)
                        _queueUniqueMessages.Clear();
                }
                else
                {
                    _logger.Error("Wrong format of Fast Mode message");
                }
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }

        }

        /// <summary>
        /// Only sets the field. Publish uses it when it next has to connect, and ReloadBrokerConfig
        /// overwrites it from app settings.
        /// </summary>
        public void ChangeBrokerAddress(string brokerIp) { _brokerIpAddress = brokerIp; }
        public void ChangeBrokerPort(int brokerPort) { _brokerPort = brokerPort; }
        /// <summary>
        /// Stops the publisher, re-reads app settings, waits 2000 ms and restarts only if it was
        /// running before. In that case the caller is blocked for over two seconds.
        /// </summary>
        public void ReloadBrokerConfig()
        {
            var startedBeforeReload = _started;
            if (startedBeforeReload)
                Stop();
            ReadConfigParams();
            if (startedBeforeReload)
            {
                Thread.Sleep(2000);
                Start();
            }
        }

        /// <summary>
        /// Tests a broker without touching the main client. A temporary client, disposed by using,
        /// connects with the configured client id and publishes a test text to the bare prefix
        /// topic. It returns true only if the connection succeeds and the publish reason code is
        /// Success; any exception is logged and gives false.
        /// </summary>
        public async Task<bool> TestPublish(string brokerAddress, int brokerPort)
        {
            // create a temp client
            bool testResult = false;
            _logger.Info($"Test Mqtt Started: address={brokerAddress}, port={brokerPort}, topic={PUBLISH_TOPIC_PREFIX}");
            using var testClient = new MqttClientFactory().CreateMqttClient();
            try
            {
                var options = new MqttClientOptionsBuilder()
                .WithClientId(_clientId)
                .WithTcpServer(brokerAddress, brokerPort)
                .Build();

                await testClient.ConnectAsync(options, CancellationToken.None); // Since 3.0.5 with CancellationToken

                if (testClient.IsConnected)
                {
                    _logger.Info("Test: Connection OK");
                    var message = new MqttApplicationMessageBuilder()
                        .WithTopic(PUBLISH_TOPIC_PREFIX)
                        .WithPayload($"TEST FROM " + _clientId)
                        .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                        .Build();


                    // Since 3.0.5 with CancellationToken
                    var pr = await testClient.PublishAsync(message, CancellationToken.None);
                    if (pr.ReasonCode == MqttClientPublishReasonCode.Success)
                    {
                        testResult = true;
                        _logger.Info("Test: Publish OK");
                    }
                    else _logger.Error("Test: Publish Failed");


                }
                else
                {
                    _logger.Error("Test: Connection Failed");
                }
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return testResult;
        }

        /// <summary>
        /// Splits one received string that may hold several fast mode frames. Each pass searches
        /// for "$F" from startIndex, cuts and enqueues the frame, then moves startIndex past it.
        /// The loop stops when no "$F" remains, when a frame cannot be cut, when an exception
        /// occurs, or after ten frames. continueManageMultipacket being true means the loop should
        /// stop.
        /// </summary>
        public void ManageFmMessages(String uvixMsg)
        {
            string fastModeMsg = string.Empty;
            Boolean continueManageMultipacket = false;
            var startIndex = 0;
            var cycle = 0;

            _logger.Debug($"Rcv Packet (complete): " + GetAsciiAndHexString(CyleLin.PacketsRouter.MaskWifiPwd(uvixMsg)));

            while (!continueManageMultipacket)
            {
                cycle++;
                // cycle reaches 11 only after ten frames have been handled, so at most ten frames
                // are enqueued per call.
                if (cycle > 10)
                {
                    _logger.Error($"ManageFmMessages: too many Fast Mode Packets (>{10}) => exit while");
                    break;
                }
                continueManageMultipacket = true;
                try
                {
                    //find index of FM packet in the string
                    int idx = uvixMsg.IndexOf("$F", startIndex);
                    if (idx >= 0 && idx < uvixMsg.Length)
                    {
                        // Passes idx + 1 because ExtractFastModeFromMsg subtracts one to get back
                        // to the '$'.
                        fastModeMsg = ExtractFastModeFromMsg(uvixMsg, idx + 1);
                        if (fastModeMsg.Length > 0)
                        {
                            _logger.Info($"Parsed Msg Nr. {cycle}. Found '$F' at pos={idx}, startindex={startIndex}, fm length={fastModeMsg.Length}");
                            EnqueueMessage(fastModeMsg);
                            //set startindex to the end of this one packet to check if there is another one in the same evvessage
                            startIndex = idx + fastModeMsg.Length;
                            continueManageMultipacket = false;
                        }
                    }
                }
                catch (Exception exx)
                {
                    // Any exception ends the loop, so the rest of the string is not searched.
                    continueManageMultipacket = true;
                    TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exx);
                }

            }
        }

        /// <summary>
        /// Parses a frame with "$F" and '#' already removed. Offsets: 0 to 16 are the device
        /// number, 17 to 20 the decimal body length, 21 to 24 the system tick and 25 the slave id.
        /// After that come 5-byte records of one id byte and a 4-byte value, up to the end. It
        /// returns the serialized UvixFastMode, or an empty string if parsing threw, for example on
        /// a non-numeric length or content shorter than 26 characters.
        /// </summary>
        private string ConvertFastModeMsgToJson(string content)
        {
            string json = string.Empty;

            try
            {
                UvixFastMode message = new UvixFastMode();
                //get header of the message
                message.DeviceNumber = content.Substring(0, DEVICE_NUMBER_LENGTH);
                message.SystemTick = 0;
                message.SlaveID = 0;

                //get body length (variables multipacket)  
                var lenBodyMsg = Convert.ToUInt16(content.Substring(DEVICE_NUMBER_LENGTH, UVIX_MSG_BODY_LENGTH));

                //convert the ASCII message to bytes to read bytes values and obtain the correct variable values
                var contentBytes = Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetBytes(content);

                var offsetSysTck = DEVICE_NUMBER_LENGTH + UVIX_MSG_BODY_LENGTH;

                var lenMsgHeaderdata = (UInt16)(sizeof(UInt32) + 1); // 4 bytes System Tick and 1 byte SlaveID

                var msgData = new byte[lenMsgHeaderdata];
                // The tick and slave id are binary. BitConverter reads the tick in the machine's
                // byte order.
                Array.Copy(contentBytes, offsetSysTck, msgData, 0, lenMsgHeaderdata);

                //extract TICK
                message.SystemTick = BitConverter.ToUInt32(msgData, 0);

                //extract source/slaveid
                message.SlaveID = msgData[lenMsgHeaderdata - 1];

                //extract bodymsg: 
                //this is a packet of Variables (id+value) at the end of the fast mode msg
                var lenVariablesPacket = contentBytes.Length - (offsetSysTck + lenMsgHeaderdata);
                var bodyMsgBytes = new byte[lenVariablesPacket];
                Array.Copy(contentBytes, (offsetSysTck + lenMsgHeaderdata), bodyMsgBytes, 0, lenVariablesPacket);

                UInt16 pos = 0;
                byte id = 0;
                // Example: a 10-byte body gives ids at 0 and 5, with values at 1 to 4 and 6 to 9.
                // If fewer than 4 bytes follow an id, ToUInt32 throws. The error is logged and the
                // next byte is read as a new id, so a trailing fragment adds no variables.
                while (pos < bodyMsgBytes.Length)
                {
                    id = bodyMsgBytes[pos++];

                    try
                    {
                        //extract Variable Value
                        UInt32 tempValue = BitConverter.ToUInt32(bodyMsgBytes, pos);
                        var strValue = string.Format($"{tempValue:X8}");

                        //get next
                        pos += 4;
                        message.VariablesList.Add(new OpenFrVariables { Id = id, Value = strValue });
                    }
                    catch (Exception ex)
                    {
                        TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
                    }
                }

                // The declared length covers tick, slave id and variables: two variables give 5 +
                // 10 = 15. A mismatch is only logged, and the JSON is still returned.
                if ((bodyMsgBytes.Length + lenMsgHeaderdata) != lenBodyMsg)
                {
                    _logger.Error($"ERROR: Body len detected = {bodyMsgBytes.Length + lenMsgHeaderdata}, Body len in packet = {lenBodyMsg}");
                }

                // For FAST MODE: encapsulate the json in USB fast mode publisher
                json = JsonConvert.SerializeObject(message);
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return json;
        }

        private void TraceMethodException(string callerMethodName, Exception ex)
        {
            _logger.Error("Exception in method " + callerMethodName);
            _logger.ErrorException(ex);
        }

        /// <summary>
        /// Cuts one frame out of uvixMsg; cmdPos is one past the '$' index. The 23-character header
        /// is "$F", the 17 device characters and the 4-digit length at header offset 19. The frame
        /// spans the header, the body length and one more character for the '#', so length "0010"
        /// gives 23 + 10 + 1 = 34 characters. It returns an empty string if the string is too short
        /// or the length is not numeric.
        /// </summary>
        private string ExtractFastModeFromMsg(string uvixMsg, int cmdPos)
        {
            string msg = string.Empty;
            try
            {
                int offsetMaxFm = DEVICE_NUMBER_LENGTH + UVIX_MSG_BODY_LENGTH + UVIX_MSG_TYPE_LENGTH;
                int posInitDev = cmdPos; // device number init
                string strFm = uvixMsg.Substring(posInitDev - 1, offsetMaxFm);
                int curlen = Convert.ToInt32(strFm.Substring(19, 4));
                msg = uvixMsg.Substring(posInitDev - 1, offsetMaxFm + curlen + 1);

                _logger.Warn("Rcv FM header: " + strFm);
                var body = uvixMsg.Substring(posInitDev - 1 + offsetMaxFm, curlen);
                var startBody = uvixMsg.Substring(posInitDev - 1 + offsetMaxFm, 4);
                uint tick = BitConverter.ToUInt32(Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetBytes(startBody), 0);
                _logger.Debug($"Rcv FM body:   Tick={tick} {GetHexString(body)}");

            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }

            return msg;
        }

        /// <summary>
        /// Hex dump of the code page 437 bytes, 16 per line. It starts with a line break so the
        /// dump sits below the log prefix.
        /// </summary>
        private string GetHexString(string input)
        {
            byte[] asciiBytes = Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetBytes(input);
            StringBuilder hexBuilder = new StringBuilder();
            hexBuilder.AppendLine();
            for (int i = 0; i < asciiBytes.Length; i++)
            {
                hexBuilder.AppendFormat("{0:X2} ", asciiBytes[i]);

                if ((i + 1) % 16 == 0)
                {
                    hexBuilder.AppendLine();
                }
            }

            return hexBuilder.ToString();
        }


        /// <summary>
        /// Printable ASCII is 32 to 126; any other byte appears as '.' in the dump.
        /// </summary>
        private bool IsPrintable(char c)
        {
            return (c >= 32 && c <= 126);
        }

        /// <summary>
        /// Builds lines of 16 bytes. The hex column has an extra space after the 8th and 16th byte
        /// and is padded to 50 characters, followed by the ASCII column. A full line is exactly 16
        /// × 3 + 2 = 50 hex characters, so padding only lengthens a shorter last line.
        /// </summary>
        private string GetAsciiAndHexString(string input)
        {
            byte[] asciiBytes = Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetBytes(input);

            var sbhex = new StringBuilder();
            var sbAscii = new StringBuilder();
            var strLine = new StringBuilder();
            strLine.AppendLine();

            for (int i = 0; i < asciiBytes.Length; i++)
            {

                char b = (char)asciiBytes[i];
                sbhex.AppendFormat("{0:X2} ", asciiBytes[i]);

                if (!IsPrintable(b)) sbAscii.Append('.');
                else sbAscii.Append(b);

                if ((i + 1) % 8 == 0)
                    sbhex.Append(" ");


                // input.Length equals the byte count because code page 437 gives one byte per
                // character, so this test also flushes the final partial line.
                if ((i + 1) % 16 != 0 && i != input.Length - 1)
                    continue;

                while (sbhex.Length < 50)
                    sbhex.Append(" ");

                strLine.Append(sbhex.ToString() + " " + sbAscii.ToString());
                strLine.AppendLine();

                sbhex.Clear();
                sbAscii.Clear();

            }

            return strLine.ToString();
        }
        /// <summary>
        /// Uses the same framing as ExtractFastModeFromMsg but returns the frame's bytes instead of
        /// text, or null when the header cannot be read or the string is too short.
        /// </summary>
        private byte[] ExtractFastModeBuffFromMsg(string uvixMsg, int cmdPos)
        {
            byte[] arrMsgContent = null;
            try
            {
                int offsetMaxFm = DEVICE_NUMBER_LENGTH + UVIX_MSG_BODY_LENGTH + UVIX_MSG_TYPE_LENGTH;
                int posInitDev = cmdPos; // device number init
                string strFm = uvixMsg.Substring(posInitDev - 1, offsetMaxFm);
                int curlen = Convert.ToInt32(strFm.Substring(19, 4));

                arrMsgContent = new byte[offsetMaxFm + curlen + 1];
                Array.Copy(Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetBytes(uvixMsg), posInitDev - 1, arrMsgContent, 0, offsetMaxFm + curlen + 1);
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }

            return arrMsgContent;
        }
    }

    public static class MqttExtensions
    {
        public static string GetConnectionInfo(this MqttClientConnectResult cr)
        {
            return $"";
        }
    }
}
