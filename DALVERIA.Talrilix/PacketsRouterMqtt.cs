/*
 * Receives raw text buffers that carry one or more "$F"-framed fast-mode packets, turns each
 * packet into JSON and publishes it over MQTT from a background task. ManageFmMessages scans a
 * buffer, and ExtractFastModeFromMsg cuts out each packet by its length field. EnqueueMessage
 * checks the framing, records the device number and pushes a (JSON, device number) pair onto a
 * concurrent queue. The single shared instance from GetInstance owns both the queue and the MQTT
 * client. ConfigureBroker sets the endpoint, Start launches MsgPublisher to drain the queue
 * through Publish, and Stop cancels that task and disconnects.
 */
using System;
using System.Text;

using System.Reflection;
using System.Diagnostics;
using System.Threading;

using Newtonsoft.Json;

using System.Collections.Concurrent;
using System.Threading.Tasks;

using FenriRio.Core.Logging;

using MQTTnet;


namespace DALVERIA.Talrilix
{
    /// <summary>
    /// The constructor is private and is called only from GetInstance, so all of the state below is
    /// shared by every caller of the one instance.
    /// </summary>
    public class PacketsRouterMqtt
    {
        //----------------------
        // Startup settings #
        //----------------------
        // ------- BROKER CONNECTION --------------
        const string BROKER_DEFAULT_ADDRESS = "127.0.0.1";
        const int BROKER_DEFAULT_PORT = 1883;
        const string BROKER_DEFAULT_CLIENT_ID = "DALVERIA-1";

        /// <summary>
        /// Read each time Publish builds connect options, so a ConfigureBroker change takes effect
        /// on the next connect.
        /// </summary>
        private string _brokerIpAddress = BROKER_DEFAULT_ADDRESS;
        private int _brokerPort = BROKER_DEFAULT_PORT;
        private string _clientId = BROKER_DEFAULT_CLIENT_ID;

        // ------- PACKET FIELDS --------------
        const ushort DEVICE_NUMBER_LENGTH = 17; //Ascii format
        /// <summary>
        /// Width in characters of the decimal body-length field that follows the device number; 17
        /// + 4 puts the binary body at offset 21 in ConvertFastModeMsgToJson.
        /// </summary>
        const ushort UVIX_MSG_BODY_LENGTH = 4;
        const ushort UVIX_MSG_TYPE_LENGTH = 2;
        /// <summary>
        /// Code page 437 is single-byte, so after encoding, byte offsets match the character
        /// offsets of the received text.
        /// </summary>
        const int ASCII_EXTENDED_CODE_PAGE = 437; // IBM Code page 437 - OEM United States

        // ------- TOPIC --------------
        const string PUBLISH_TOPIC_PREFIX = "uvix/fastmode";
        private IMqttClient _mqttClient;

        private Task _taskMqtt; // Task used to perform Low Level IO operation in background

        // singleton support
        private static PacketsRouterMqtt _singleton = null;
        private static object _lock = new object();

        CancellationTokenSource _ctsTokenSource;//to cancel MT job

        /// <summary>
        /// Producer/consumer hand-off. EnqueueMessage adds (JSON, device number) pairs from caller
        /// threads and MsgPublisher removes them on its own task.
        /// </summary>
        private ConcurrentQueue<Tuple<string, string>> _queuePublisher = new ConcurrentQueue<Tuple<string, string>>();

        const string LOGGER = "mqtt";
        private NLogLogger _logger;

        private bool _started;
        /// <summary>
        /// Written by EnqueueMessage for every well-framed packet, even when conversion yields no
        /// JSON; read by GetLatestDeviceId.
        /// </summary>
        private string _latestDeviceNumber;
        //----------------------------------------

        private PacketsRouterMqtt()
        {
            //create MQTT client
            _mqttClient = new MqttClientFactory().CreateMqttClient();
            _logger = new NLogLogger(PacketsRouterMqtt.LOGGER);
            _logger.Info("--------------------------------------------------");
            _logger.Info("PacketsRouterMqtt constructor");
        }

        public static PacketsRouterMqtt GetInstance()
        {
            // The lock keeps two first-time callers from each building an instance.
            lock (_lock)
            {
                //only create instance the first time this is called
                if (_singleton == null)
                {
                    _singleton = new PacketsRouterMqtt();
                }
            }
            return _singleton;
        }
        public void ConfigureBroker(string address, int port)
        {
            try
            {
                // Only stored here. Publish reads these when it next has to connect, so an open
                // connection keeps its old endpoint until it drops.
                _brokerIpAddress = address;
                _brokerPort = port;
                _logger.Info("Read config: broker address=" + _brokerIpAddress);
                _logger.Info($"Read config: broker port={_brokerPort}");
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }
        }
        //-----------------------------------------
        public void Start()
        {
            try
            {
                // A non-null task means a publisher is already running; Stop clears it so that
                // Start can be called again.
                if (this._taskMqtt == null)
                {
                    _ctsTokenSource = new CancellationTokenSource();
                    CancellationToken token = _ctsTokenSource.Token;
                    // StartNew with an async lambda yields a Task<Task>. Unwrap makes _taskMqtt
                    // track the end of MsgPublisher itself, not just its first synchronous part,
                    // which is what Stop waits on.
                    this._taskMqtt = Task.Factory.StartNew(() => MsgPublisher(token), TaskCreationOptions.LongRunning).Unwrap();
                    this._started = true;
                    _logger.Info("***********************");
                    _logger.Info("Publisher Task started");
                }
                else
                {
                    _logger.Info("Publisher Task already started!");
                }
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }
        }
        //-----------------------------------------
        public void Stop()
        {
            try
            {
                if (this._taskMqtt != null)
                {
                    _ctsTokenSource.Cancel();   //Cancel operation
                    // The loop sees cancellation only at the top of an iteration, after a sleep of
                    // up to 200 ms or a publish in progress. Wait is capped at 2 s and returns
                    // rather than throwing if the task is still running.
                    this._taskMqtt.Wait(2000);  // Task will stopped because the cancellation signal has been sent 

                    //disconnect MQTT client
                    _mqttClient.DisconnectAsync().Wait();
                }
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }
            finally
            {
                // Reset even after a failure, so a later Start creates a fresh token source and
                // task.
                _started = false;
                this._taskMqtt = null;
                //------------------------------
                _logger.Info("Publisher Task stopped");
            }
        }
        /// <summary>
        /// Runs until cancellation, taking queued items one at a time in FIFO order. Any exception
        /// in the loop is logged and ends the task, leaving queued items unsent until Start runs
        /// again.
        /// </summary>
        private async Task MsgPublisher(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    // check if a cancellation is received to stop operation
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    Tuple<string, string> item = new Tuple<string, string>(string.Empty, string.Empty);
                    if (_queuePublisher.TryDequeue(out item))
                    {
                        await Publish(item.Item1, item.Item2);
                        Thread.Sleep(1); //give a chance to check for stopping 
                    }
                    else
                    {
                        // Polling delay for an empty queue: a new item waits up to about 200 ms
                        // before it is sent.
                        Thread.Sleep(200); //avoid load running at full speed
                    }
                }
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }
        }

        //-----------------------------------------------------------
        private async Task<int> Publish(string jsonMsg, string deviceNumber)
        {
            // Stays -1 when no connection is made or an exception occurs; otherwise it holds the
            // broker result's reason code.
            int publishResult = -1;
            string dynamicTopic = string.Empty;
            try
            {

                // Connects lazily with the current broker settings. A failed connect throws and is
                // logged below, and the already dequeued message is not retried.
                if (!_mqttClient.IsConnected)
                {
                    var options = new MqttClientOptionsBuilder()
                    .WithClientId(_clientId)
                    .WithTcpServer(_brokerIpAddress, _brokerPort) // Port is optional
                    .Build();
                    var connectResult = await _mqttClient.ConnectAsync(options);
                    _logger.Info($"MQTT Connect result={connectResult.ResultCode}");
                }

                // Re-checked so that nothing is published unless the connection is up.
                if (_mqttClient.IsConnected)
                {
                    // Example: device number "00000000000000042" gives the topic
                    // "uvix/fastmode/00000000000000042".
                    dynamicTopic = string.Format(PUBLISH_TOPIC_PREFIX + "/" + deviceNumber);

                    // QoS 0 (at most once) is used, so the broker sends no acknowledgement and the
                    // message is not resent.
                    var message = new MqttApplicationMessageBuilder()
                    .WithTopic(dynamicTopic)
                    .WithPayload(jsonMsg)
                    .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                    .Build();

                    var result = await _mqttClient.PublishAsync(message);
                    publishResult = (int)result.ReasonCode;
                    _logger.Info("Publishing msg result=" + result.ReasonCode + ", Topic=" + dynamicTopic);
                    _logger.Trace(jsonMsg);
                }
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }
            return publishResult;
        }
        //-----------------------------------------------------------


        // Manage Fast Mode Messages
        public void EnqueueMessage(string msg)
        {
            try
            {
                // Expects msg to be one whole packet as cut by ExtractFastModeFromMsg: "$F", a
                // 17-character device number, a 4-digit body length, the body, then a final "#".
                // Inputs too short for the Substring calls throw and are logged.
                string deviceNumber;
                //----------------------------------------------
                const string _FAST_MODE_MSG_HEADER = "$F";
                const string _FAST_MODE_MSG_TAIL = "#";
                //----------------------------------------------

                if (msg.Substring(0, 2) == _FAST_MODE_MSG_HEADER && msg.Substring(msg.Length - 1, 1) == _FAST_MODE_MSG_TAIL)
                {
                    //it seems to be a Fast Mode msg...
                    string content = msg.Substring(0, msg.Length - 1);
                    // Example: "$F" + 17-character device + "0015" + 15 body characters + "#"
                    // leaves 36 characters in content once both ends are stripped.
                    content = content.Substring(2); //remove $F 
                    deviceNumber = content.Substring(0, DEVICE_NUMBER_LENGTH);
                    string jsonMsg = ConvertFastModeMsgToJson(content);
                    // An empty string means conversion failed and was logged. Such packets are not
                    // queued, but they still update the latest device number.
                    if (jsonMsg.Length > 0)
                    {
                        _queuePublisher.Enqueue(new Tuple<string, string>(jsonMsg, deviceNumber));
                    }

                    SetLatestDeviceId(deviceNumber);

                }
                else
                {
                    _logger.Error("Wrong format of Fast Mode message");
                }
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }
        }
        //---------------------------------------------------------------

        private void SetLatestDeviceId(string deviceNumber)
        {
            _latestDeviceNumber = deviceNumber;
        }
        public string GetLatestDeviceId()
        {
            return _latestDeviceNumber;
        }
        //---------------------------------------------------------------
        public void ManageFmMessages(string uvixMsg)
        {
            string fastModeContent = string.Empty;
            bool done = false;
            int pos = 0;
            int packets = 0;

            _logger.Debug("Rcv Packet (complete): " + GetAsciiAndHexString(uvixMsg));
            while (!done)
            {
                // Counts passes, not only packets found. An 11th pass, reached after ten packets
                // have been queued, logs an error and returns, so one buffer yields at most ten
                // packets.
                packets++;
                //prevent unboundend loop
                if (packets > 10)
                {
                    _logger.Error("ManageFmMessages: too many Fast Mode Packets (>10) => exit while");
                    return;
                }
                // Assumes this is the last pass; only a successfully extracted packet sets done
                // back to false, so a missing "$F" or a failed extraction ends the scan.
                done = true;
                try
                {
                    int cmdPos = uvixMsg.IndexOf("$F", pos);
                    if ((cmdPos >= 0) && (cmdPos < uvixMsg.Length))
                    {
                        // Passes the index of 'F', one past '$'; ExtractFastModeFromMsg subtracts
                        // one so it starts at '$'.
                        fastModeContent = ExtractFastModeFromMsg(uvixMsg, cmdPos + 1);

                        if (fastModeContent.Length > 0)
                        {
                            _logger.Info($"Parsed Msg Nr. {packets}. Found '$F' at pos={cmdPos}, startindex={pos}, fm length={fastModeContent.Length}");
                            //found '$F' and the message content is valid
                            //use directly RX buffer
                            EnqueueMessage(fastModeContent);
                            // Moves the search just past this packet. Example: a 39-character
                            // packet found at 10 moves pos to 49.
                            pos = cmdPos + fastModeContent.Length;
                            done = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    done = true;
                    TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
                }
            }
        }
        //-----------------------------------------------------------
        private string ConvertFastModeMsgToJson(string content)
        {
            string jsonMsg = string.Empty;
            try
            {
                // The content has "$F" and its final character removed already. Characters 0–16
                // are the device number, 17–20 the decimal body length, and the rest is the binary
                // body read through code page 437.
                UvixFastMode fmModel = new UvixFastMode();

                fmModel.DeviceNumber = content.Substring(0, DEVICE_NUMBER_LENGTH);
                fmModel.SystemTick = 0;
                fmModel.SlaveID = 0;

                // Parsed as decimal text; a non-numeric field throws, and the whole conversion
                // then returns an empty string.
                ushort msgBodyLen = Convert.ToUInt16(content.Substring(DEVICE_NUMBER_LENGTH, UVIX_MSG_BODY_LENGTH));

                // use an Encoding to get the bytes in IBM Code page 437
                //  https://www.ibm.com/it-infrastructure/z/os/codepage#cp
                byte[] buff;
                buff = Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetBytes(content);

                //----------------------------------------
                // parse "SystemTick" and "SlaveId"
                //----------------------------------------
                ushort PAYLOAD_START_INDEX = 21; //(or 3)
                ushort TIMESTAMP_BYTE_LEN = 5;

                byte[] timestamp = new byte[TIMESTAMP_BYTE_LEN];
                // The first 5 body bytes form the timestamp block. SystemTick comes from the first
                // four in the machine's byte order, and SlaveID is the fifth. Content shorter than
                // 26 bytes throws here.
                Array.Copy(buff, PAYLOAD_START_INDEX, timestamp, 0, TIMESTAMP_BYTE_LEN);
                fmModel.SystemTick = System.BitConverter.ToUInt32(timestamp, 0);
                fmModel.SlaveID = timestamp[TIMESTAMP_BYTE_LEN - 1]; //last byte

                //----------------------------------------------------
                //parse and extract payload buffer                
                byte[] cmdContentOnlyBuff;
                // Everything after the 26-byte prefix (17 + 4 + 5) is variable data.
                int cmdContentOnlyBuffLen = (buff.Length - (PAYLOAD_START_INDEX + TIMESTAMP_BYTE_LEN));
                cmdContentOnlyBuff = new byte[cmdContentOnlyBuffLen];
                Array.Copy(buff, PAYLOAD_START_INDEX + TIMESTAMP_BYTE_LEN, cmdContentOnlyBuff, 0, cmdContentOnlyBuffLen);

                //extracts pairs VarId->Value
                UInt16 index = 0; //points to var ID
                Byte varId = 0;
                // Variables are 5-byte records: a 1-byte id, then a 4-byte value shown as 8 hex
                // digits. Example: 10 data bytes give records at offsets 0 and 5, and bytes 07 01
                // 00 00 00 on a little-endian machine give Id 7, Value "00000001".
                while (index < cmdContentOnlyBuff.Length)
                {
                    varId = cmdContentOnlyBuff[index++];

                    try
                    {
                        // If fewer than four bytes follow the id, this throws and index has moved
                        // only past the id. Each remaining byte is then tried as an id and logged
                        // in turn until the buffer ends.
                        uint rawValue = System.BitConverter.ToUInt32(cmdContentOnlyBuff, index);
                        var fmValue = string.Format("{0:X8}", rawValue); //padding left to 8 chars;
                        index += 4; // 4 = INTERO lungehzza(2 for SHORT values), bytebase hex string used to transmit ex '0100000000000000'  per avere valore =1

                        fmModel.VariablesList.Add(new FastModeVariables { Id = varId, Value = fmValue });
                    }
                    catch (Exception e)
                    {
                        TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
                    }

                }

                //-----------------------------------------------------------------------
                int bodyLenDetected = cmdContentOnlyBuff.Length + TIMESTAMP_BYTE_LEN;
                // Compares the header's body length with the 5 timestamp bytes plus the variable
                // bytes; a mismatch is only logged, and the JSON is still produced.
                if (bodyLenDetected != msgBodyLen)
                {
                    _logger.Error($"ERROR: Body len detected = {cmdContentOnlyBuff.Length + 6}, Body len in packet = {msgBodyLen}");
                }
                // Produces DeviceNumber, SystemTick, SlaveID and a "Variables" array of Id/Value
                // objects.
                jsonMsg = JsonConvert.SerializeObject(fmModel);
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }
            return jsonMsg;
        }
        //-----------------------------------------------------------

        
        private void TraceMethodException(string callerMethodName, Exception ex)
        {
            _logger.Error("Exception in method " + callerMethodName);
            _logger.ErrorException(ex);
        }
        //-----------------------------------------------------------
        private string ExtractFastModeFromMsg(string uvixMsg, int cmdPos)
        {
            string fastModeContent = string.Empty;
            try
            {
                // The header runs from '$' through the length field, 2 + 17 + 4 = 23 characters;
                // the length digits sit at header indices 19 to 22.
                int FASTMODE_METHOD_SCPI_CMD_LEN = 23;//"$F0000000000000000002026F(FW: 1.4.1)"
                int LEN_LSB_FIELD_CMD = 19; // point to 20° digit of SCPI cmd

                string cmdHeaderMsg = uvixMsg.Substring(cmdPos - 1, FASTMODE_METHOD_SCPI_CMD_LEN);/*sottrae 1 perchè in do while è meglio indicare assimilazione posizione Index all'interno do loop, non all'esterno*/

                int cmdContentLen = Convert.ToInt32(cmdHeaderMsg.Substring(LEN_LSB_FIELD_CMD, FASTMODE_METHOD_SCPI_CMD_LEN - LEN_LSB_FIELD_CMD));


                // Packet = 23-character header + body length + 1 trailing character, so length 15
                // gives 39 characters. If the buffer ends early, Substring throws and an empty
                // string is returned.
                fastModeContent = uvixMsg.Substring(cmdPos - 1, FASTMODE_METHOD_SCPI_CMD_LEN + cmdContentLen + 1);// +1 for CS field!

                _logger.Warn("RX FM header: " + cmdHeaderMsg + " ..");
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }

            return fastModeContent;
        }

        private bool IsPrintable(char c)
        {
            // Printable means 0x20 through 0x7E; any other byte shows as '.' in the dump.
            return (c >= (char)0x20) && !(c > (char)0x7E);
        }
        /// <summary>
        /// Builds a multi-line dump of 16 bytes per row. Each byte is written as two hex digits and
        /// a space, with an extra space after every eighth byte. The hex column is padded to 50
        /// characters and followed by the printable characters.
        /// </summary>
        private string GetAsciiAndHexString(string input)
        {
            // use an Encoding to get the bytes in IBM Code page 437
            byte[] buff = Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetBytes(input);

            StringBuilder hexOutput = new StringBuilder();
            StringBuilder asciiOutput = new StringBuilder();
            StringBuilder output = new StringBuilder();
            output.AppendLine();
            for (int i = 0; i < buff.Length; i++)
            {
                char c = (char)buff[i];

                hexOutput.AppendFormat("{0:X2} ", buff[i]);

                if (!IsPrintable(c))
                {
                    asciiOutput.Append('.');
                }
                else
                {
                    asciiOutput.Append(c);
                }

                if ((i + 1) % 8 == 0)
                {
                    hexOutput.Append(" ");
                }

                if ((i + 1) % 16 == 0)
                {
                    // A full row of 16 bytes is already 48 + 2 = 50 characters, so padding only
                    // matters for a short final row.
                    while (hexOutput.Length < 50)
                    {
                        hexOutput.Append(" ");
                    }

                    output.Append(hexOutput.ToString() + " " + asciiOutput.ToString());
                    output.AppendLine();
                    hexOutput.Clear();
                    asciiOutput.Clear();


                    continue;
                }

                // Flushes a final partial row once the last byte is reached.
                if (i == input.Length - 1)
                {
                    while (hexOutput.Length < 50)
                    {
                        hexOutput.Append(" ");
                    }
                    output.Append(hexOutput.ToString() + " " + asciiOutput.ToString());
                    output.AppendLine();
                    hexOutput.Clear();
                    asciiOutput.Clear();
                }
            }

            return output.ToString();
        }



        /// <summary>
        /// Uses the same framing arithmetic as ExtractFastModeFromMsg, but copies the packet's
        /// code-page-437 bytes into a new array; returns null if any step throws.
        /// </summary>
        private byte[] ExtractFastModeBuffFromMsg(string uvixMsg, int cmdPos)
        {
            byte[] buff = null;
            try
            {
                // use an Encoding to get the bytes in IBM Code page 437

                int FASTMODE_METHOD_SCPI_CMD_LEN = 23;//"$F0000000000000000002026F(FW: 1.4.1)"
                int LEN_LSB_FIELD_CMD = 19; // point to 20° digit of SCPI cmd

                string cmdHeaderMsg = uvixMsg.Substring(cmdPos - 1, FASTMODE_METHOD_SCPI_CMD_LEN);/*sottrae 1 perchè in do while è meglio indicare assimilazione posizione Index all'interno do loop, non all'esterno*/

                int cmdContentLen = Convert.ToInt32(cmdHeaderMsg.Substring(LEN_LSB_FIELD_CMD, FASTMODE_METHOD_SCPI_CMD_LEN - LEN_LSB_FIELD_CMD));

                buff = new byte[FASTMODE_METHOD_SCPI_CMD_LEN + cmdContentLen + 1]; //+1 for checksum
                Array.Copy(Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetBytes(uvixMsg), cmdPos - 1, buff, 0, FASTMODE_METHOD_SCPI_CMD_LEN + cmdContentLen + 1);
            }
            catch (Exception e)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), e);
            }


            return buff;
        }
        //---------------------------------------------------------------



    }

    //------------------------------
    class FastModeVariables
    {
        /// <summary>
        /// Taken from the single id byte of a variable record.
        /// </summary>
        public UInt16 Id { get; set; }
        /// <summary>
        /// The record's four-byte value as 8 uppercase hex digits.
        /// </summary>
        public string Value { get; set; }
    }
    //------------------------------
    class UvixFastMode
    {
        /// <summary>
        /// First 17 characters of the packet content after "$F".
        /// </summary>
        public string DeviceNumber { get; set; }
        public uint SystemTick { get; set; }
        public UInt16 SlaveID { get; set; }
        /// <summary>
        /// Serialized under the name "Variables" instead of the property name.
        /// </summary>
        [JsonProperty("Variables")]
        public System.Collections.Generic.List<FastModeVariables> VariablesList { get; set; }

        public UvixFastMode()
        {
            VariablesList = new System.Collections.Generic.List<FastModeVariables>();
        }
    }

    //------------------------------
    public static class OperatingSystem
    {
        /// <summary>
        /// Both helpers ask RuntimeInformation which platform the process is running on.
        /// </summary>
        public static bool IsWindows() =>
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

        public static bool IsLinux() =>
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
    }

}
