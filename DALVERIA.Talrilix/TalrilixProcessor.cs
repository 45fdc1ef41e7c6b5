/*
 * Connects field devices to a set of web services in both directions. Raw TCP bytes reach Process,
 * are decoded and handed whole to the MQTT router, then split into '#'-terminated frames; each
 * frame's second character picks a parser, and each parsed result is POSTed as JSON through a
 * RestSharp client without waiting for the reply. In the other direction, HTTP command and
 * parameter requests (LanneTo, NorleVia) are checked for frame delimiter characters and framed as
 * "$", a type letter, the device id, the body length, an optional timestamp, the body and "#". The
 * frames are written to that device's TCP connection, and the request is then forwarded to a web
 * service. The constructor must run first: it reads the configuration, builds the clients and
 * loads the persisted command counter, which command frames read and rewrite.
 */
using RestSharp;
using RestSharp.Serialization.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using DALVERIA.Engine;
using DALVERIA.Engine.Communication;
using DALVERIA.Engine.Wrappers;

namespace DALVERIA.Talrilix
{
    /// <summary>
    /// Implements the ProcessorBase hooks: the loop delay, the input channels, a Process dispatcher
    /// by data type, and start and stop of the MQTT router singleton.
    /// </summary>
    public class TalrilixProcessor : ProcessorBase
    {
        private Dictionary<string, int> _deviceIdVsNumOfSlaves;
        /// <summary>
        /// Taken from the "runEvery" configuration key and exposed through LoopDelayMs.
        /// </summary>
        private int _loopDelay;
        private int _tcpPort;
        /// <summary>
        /// Applied as both Timeout and ReadWriteTimeout on each of the seven REST clients.
        /// </summary>
        private int _clientTimeout;
        /// <summary>
        /// Rolling command progress number kept between 0 and 9999. It is loaded from the counter
        /// file at startup, used and advanced whenever a command request carries CmdNum 0, and
        /// rewritten to the file after each advance.
        /// </summary>
        private int _msgIncrNum;
        /// <summary>
        /// Port handed to the HTTP input channel together with the three endpoint paths below.
        /// </summary>
        private int _dalveriaHTTPPort;

        //WEB SERVICE URLs
        private string _webServiceUrlConf;
        private string _webServiceOpStatus;
        private string _webServiceInsComando;
        private string _webServiceAckComando;
        private string _webServiceInsParametro;
        private string _webServiceAckParametro;
        private string _webServiceProcVars;
        /// <summary>
        /// These three paths are passed to TalrilixHttpCommunication as its command, parameter and
        /// version endpoints; they are inbound routes, not outbound URLs.
        /// </summary>
        private string _dalveriaCommandsEndPoint;
        private string _dalveriaParamsEndPoint;
        private string _dalveriaVersionEndPoint;
        //REST CLIENTS
        private RestClient _restClientConf;
        /// <summary>
        /// Each client is bound to one base URL at construction, so a send method chooses the
        /// destination simply by choosing the client.
        /// </summary>
        private RestClient _restClientOpStatus;
        private RestClient _restClientProcVars;
        private RestClient _restClientInsComando;
        private RestClient _restClientAckComando;
        private RestClient _restClientInsParametro;
        private RestClient _restClientAckParametro;

        /// <summary>
        /// Set to "./Counter/CmdCounter.txt", relative to the process working directory; the first
        /// line holds the counter value.
        /// </summary>
        private string _cmdNumFileName;

        //MQTT
        private string _mqttBrokerAddress;
        /// <summary>
        /// Starts at 1883, the usual MQTT port, and is replaced by "mqttBrokerPort" only if reading
        /// that key succeeds.
        /// </summary>
        private int _mqttBrokerPort;

        //Encoding
        private const int EXTENDED_ASCII_CODE_PAGE = 437;

        #region Properties

        /// <summary>
        /// Returns the "runEvery" value unchanged; it stays 0 if the constructor's configuration
        /// block threw before reaching that key.
        /// </summary>
        public override int LoopDelayMs
        {
            get { return _loopDelay; }
        }

        #endregion

        #region Constructors


        /// <summary>
        /// Returns true as soon as any value's string form contains '$', '#' or '|'. These are the
        /// characters that open a frame, close it and start its body. Null values do not count as a
        /// match. Example: ("D1", "3#") returns true on the second value.
        /// </summary>
        private static bool ContainsFrameDelimiter(params object[] values)
        {
            foreach (object value in values)
            {
                string text = Convert.ToString(value);
                if (text != null && text.IndexOfAny(new[] { '$', '#', '|' }) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// File.Create creates or truncates the file, and Close releases the handle before
        /// AppendAllText reopens it. The file then holds "0" followed by "\n\r", which the startup
        /// read parses back as 0.
        /// </summary>
        private void CreateCounterFile()
        { 
            File.Create(_cmdNumFileName).Close();
            File.AppendAllText(_cmdNumFileName, "0" + "\n\r");
        }

        /// <summary>
        /// MQTT configuration
        /// </summary>
        private void MqttTaskConfig()
        {
            // Defaults are assigned before the try so the finally block has a usable address and
            // port even when provider registration or a configuration lookup throws.
            _mqttBrokerAddress = "127.0.0.1"; 
            _mqttBrokerPort = 1883;
            try
            {
                CodePagesEncodingProvider.Instance.GetEncoding(EXTENDED_ASCII_CODE_PAGE);
                // Registering CodePagesEncodingProvider makes code page 437 available to
                // Encoding.GetEncoding in ProcessByteArray on .NET runtimes that do not include it
                // by default.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // If this lookup throws, the port line is skipped too and the port keeps its
                // default.
                _mqttBrokerAddress = _config["mqttBrokerAddress"].ValueAs<string>();
                _mqttBrokerPort = _config["mqttBrokerPort"].ValueAs<int>();
            }
            catch (Exception ex)
            {
                _log.Error("MqttTaskConfig(): " + ex.Message);
            }
            finally
            {         
                // Runs whether or not the try block failed, so the router singleton is always
                // given an address and port: the configured ones or the defaults.
                PacketsRouterMqtt.GetInstance().ConfigureBroker(_mqttBrokerAddress, _mqttBrokerPort);
            }
        }

        /// <summary>
        /// Work runs in two independent try blocks: configuration and clients first, then the
        /// counter file, so a configuration failure still lets the counter load. An exception in
        /// the first block skips every assignment after it, which leaves later fields at their
        /// default values and later clients null.
        /// </summary>
        public TalrilixProcessor() : base("./Config/talrilix.config")
        {
            try
            {
                // Affects only the log line; nothing else in this class depends on the detected
                // platform.
                if (OperatingSystem.IsWindows())
                {
                    _log.Info("Detected OS: Windows.");
                }
                else
                {
                    _log.Info("Detected OS: Linux.");
                }

                // Runs before the other keys are read and catches its own errors, so the broker is
                // configured even when a later key is missing.
                MqttTaskConfig();

                _webServiceUrlConf = _config["webserviceUrlConf"].ValueAs<string>();                
                _webServiceOpStatus = _config["webserviceUrlOpStatus"].ValueAs<string>();
                _webServiceProcVars = _config["webserviceUrlProcVars"].ValueAs<string>();                
                _webServiceInsComando = _config["webserviceUrlInsComando"].ValueAs<string>();
                _webServiceAckComando = _config["webserviceUrlAckComando"].ValueAs<string>();
                _webServiceInsParametro = _config["webserviceUrlInsParametro"].ValueAs<string>();
                _webServiceAckParametro = _config["webserviceUrlAckParametro"].ValueAs<string>();

                _dalveriaCommandsEndPoint = _config["dalveriaCommandsEndPoint"].ValueAs<string>();
                _dalveriaParamsEndPoint = _config["dalveriaParamsEndPoint"].ValueAs<string>();
                _dalveriaVersionEndPoint = _config["dalveriaVersionEndPoint"].ValueAs<string>();

                _dalveriaHTTPPort = _config["dalveriaHTTPPort"].ValueAs<int>();

                // One value shared by all seven REST clients for both the connect and read/write
                // timeouts.
                _clientTimeout = _config["clientTimeout"].ValueAs<int>();                
                _loopDelay = _config["runEvery"].ValueAs<int>();
                _tcpPort = _config["tcpPort"].ValueAs<int>();

                _log.Info("-----------------------------------------------------------------");
                _log.Info("Configuration Setup");
                _log.Info("  Service Operational Status = " + _webServiceOpStatus);
                _log.Info("  Service Process Variables = " + _webServiceProcVars);
                _log.Info("  Service Insert Command = " + _webServiceInsComando);
                _log.Info("  Service Ack Command = " + _webServiceAckComando);
                _log.Info("  Service Insert Parameter = " + _webServiceInsParametro);
                _log.Info("  Service Ack Parameter = " + _webServiceAckParametro);

                _log.Info("  DALVERIA Commands End Point = " + _dalveriaCommandsEndPoint);
                _log.Info("  DALVERIA Params End Point = " + _dalveriaParamsEndPoint);
                _log.Info("  DALVERIA Version End Point = " + _dalveriaVersionEndPoint);

                _log.Info("  URLConf = " + _webServiceUrlConf);

                _log.Info("  DALVERIA HTTP Port = " + _dalveriaHTTPPort);

                _log.Info("  Client Timeout = " + _clientTimeout);
                _log.Info("  Loop Delay = " + _loopDelay);
                _log.Info("  TCP Port = " + _tcpPort);
                _log.Info("  MQTT Address = " + _mqttBrokerAddress);
                _log.Info(string.Format("  MQTT Port  = {0}", _mqttBrokerPort));
                _log.Info("-----------------------------------------------------------------");

                _deviceIdVsNumOfSlaves = new Dictionary<string, int>();

                // The seven clients are built the same way; only the URL differs, and the send
                // methods choose among them by message kind.
                _restClientConf = new RestClient(_webServiceUrlConf);
                _restClientConf.Timeout = _clientTimeout;
                _restClientConf.ReadWriteTimeout = _clientTimeout;

                _restClientOpStatus = new RestClient(_webServiceOpStatus);
                _restClientOpStatus.Timeout = _clientTimeout;
                _restClientOpStatus.ReadWriteTimeout = _clientTimeout;

                _restClientProcVars = new RestClient(_webServiceProcVars);
                _restClientProcVars.Timeout = _clientTimeout;
                _restClientProcVars.ReadWriteTimeout = _clientTimeout;

                _restClientInsComando = new RestClient(_webServiceInsComando);
                _restClientInsComando.Timeout = _clientTimeout;
                _restClientInsComando.ReadWriteTimeout = _clientTimeout;

                _restClientAckComando = new RestClient(_webServiceAckComando);
                _restClientAckComando.Timeout = _clientTimeout;
                _restClientAckComando.ReadWriteTimeout = _clientTimeout;

                _restClientInsParametro = new RestClient(_webServiceInsParametro);
                _restClientInsParametro.Timeout = _clientTimeout;
                _restClientInsParametro.ReadWriteTimeout = _clientTimeout;

                _restClientAckParametro = new RestClient(_webServiceAckParametro);
                _restClientAckParametro.Timeout = _clientTimeout;
                _restClientAckParametro.ReadWriteTimeout = _clientTimeout;

            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

            try
            {
                // Relative path, so the counter's location follows the working directory of the
                // process.
                string path = "./Counter/";
                _cmdNumFileName = path + "CmdCounter.txt";

                // There are three cases. If the directory and file exist, the counter is read from
                // the first line. If only the directory exists, the file is created holding 0. If
                // neither exists, both are created. In the last two cases _msgIncrNum keeps its
                // default of 0.
                if (Directory.Exists(path))
                {
                    _log.Info("Counter file DIRECTORY exists.");

                    if (File.Exists(_cmdNumFileName))
                    {
                        _log.Info("Counter FILE exists.");
                        string[] counterLines = File.ReadAllLines(_cmdNumFileName);
                        // A missing, empty or non-numeric first line throws here; the catch logs
                        // it and the counter stays 0.
                        _msgIncrNum = Convert.ToInt32(counterLines[0]);
                    }
                    else
                    {
                        _log.Info("Counter FILE DOES NOT exist. Create.");
                        CreateCounterFile();
                    }
                }
                else
                {
                    _log.Info("Counter file DIRECTORY DOES NOT exist. Create both directory and file.");
                    Directory.CreateDirectory(path);
                    CreateCounterFile();
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Iterator method, so each channel is constructed only when the caller enumerates it: the
        /// TCP channel first, then the HTTP channel.
        /// </summary>
        public override IEnumerable<CommunicationBase> MakeInputChannels()
        {
            yield return new TcpCommunication(_tcpPort);
            yield return new TalrilixHttpCommunication(_dalveriaHTTPPort, _dalveriaCommandsEndPoint, _dalveriaParamsEndPoint, _dalveriaVersionEndPoint);
        }

        /// <summary>
        /// Dispatches on runtime type. Device bytes return the device id code found in that batch,
        /// the two HTTP request types always return null, and anything else is logged as unknown
        /// and returns null. A null argument matches no type pattern and so reaches the warning.
        /// </summary>
        public override string Process(object data)
        {
            switch (data)
            {
                case byte[] arrayOfBytes:
                    return ProcessByteArray(arrayOfBytes);

                case LanneTo httpRequestCmd:
                    return ProcessHttpRequestCmd(httpRequestCmd);

                case NorleVia httpRequestPar:
                    return ProcessHttpRequestPar(httpRequestPar);
            }
            _log.Warn("TalrilixProcessor: Received unknown data");
            return null;
        }

        /// <summary>
        /// Validates the fields, looks up the device's TCP connection, writes one 'I' frame and
        /// then forwards the request. Nothing is written or forwarded when validation fails or the
        /// client is not connected. Any exception, including one from the lookup or the write, is
        /// logged, and the method still returns null.
        /// </summary>
        private string ProcessHttpRequestCmd(LanneTo httpRequestCmd)
        {
            try
            {
                string messageString = null;
                string messageHeader = null;

                // Checks every value that is placed into the frame, so no value can close the
                // frame early or start a second body.
                bool invalidField = ContainsFrameDelimiter(httpRequestCmd.DeviceIdCode, httpRequestCmd.SlaveIdDest,
                    httpRequestCmd.CmdId, httpRequestCmd.CmdNum, httpRequestCmd.TimeStamp);
                if (!invalidField && httpRequestCmd.CmdParams != null)
                {
                    foreach (string cmdParam in httpRequestCmd.CmdParams)
                    {
                        if (ContainsFrameDelimiter(cmdParam))
                        {
                            invalidField = true;
                            break;
                        }
                    }
                }
                if (invalidField)
                {
                    _log.Warn("TalrilixProcessor: COMMAND request contains frame delimiter characters, discarded");
                    return null;
                }

                // The device id code is the key for the connection lookup; a lookup that fails
                // ends in the outer catch.
                DeviceConnection connection = ConnectionsMap.Instance.GetConnection<TcpConnection>(httpRequestCmd.DeviceIdCode);
                TcpClient client = connection.TcpClient;

                // When the device is not connected, the request is dropped without a log entry and
                // is not forwarded to the web service.
                if (client.Connected)
                {
                    _log.Debug("Building COMMAND TCP message for slave!");
                    string messageContent = "|";
                    // Left-pads the slave id with '0' to the fixed field width; for a width of 2,
                    // "5" becomes "05". A longer id is not cut.
                    messageContent += httpRequestCmd.SlaveIdDest.PadLeft(Convert.ToInt32(DalleDexParserConstants.SLAVE_ID_FIELD_LEN), '0');
                    messageContent += ";";
                    messageContent += httpRequestCmd.CmdId; //Command ID
                    messageContent += ";";
                    //Se viene passato uno zero per il comando progressivo allora utilizzo 
                    //il valore interno al gateway e poi lo incremento, aggiornando il file.
                    if (Convert.ToInt32(httpRequestCmd.CmdNum) == 0)
                    {
                        // A CmdNum of 0 asks the gateway to supply the number. The current counter
                        // goes into the frame, is written back into the request so the forwarded
                        // JSON carries the number actually sent, and is then advanced. A
                        // non-numeric CmdNum makes the check above throw, and the outer catch
                        // drops the request.
                        messageContent += Convert.ToString(_msgIncrNum);
                        httpRequestCmd.CmdNum = Convert.ToString(_msgIncrNum);
                        _msgIncrNum++;
                        // Wraps after 9999: the increment takes 9999 to 10000, which has five
                        // digits, so the counter restarts at 0 and never needs more than four
                        // characters.
                        if (Convert.ToString(_msgIncrNum).Length > 4)
                        {
                            _msgIncrNum = 0;
                        }
                        try
                        {
                            // The new value is saved by deleting the file and writing it again. If
                            // the file is already missing, nothing is saved, and the next start
                            // recreates it at 0.
                            if (File.Exists(_cmdNumFileName))
                            {
                                File.Delete(_cmdNumFileName);
                                File.AppendAllText(_cmdNumFileName, Convert.ToString(_msgIncrNum) + "\n\r");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure to save the counter is only logged; the frame is still
                            // built and sent.
                            _log.ErrorException(ex);
                        }
                    }
                    else
                    {
                        messageContent += httpRequestCmd.CmdNum;
                    }

                    // Each parameter follows a ';' in list order; a null list adds nothing after
                    // the command number.
                    if (httpRequestCmd.CmdParams != null)
                    {
                        foreach (string cmdParam in httpRequestCmd.CmdParams)
                        {
                            messageContent += ";";
                            messageContent += cmdParam;
                        }
                    }

                    // Worked example with device id "D1", slave width 2, length width 3, slave
                    // "5", CmdId "12", counter 40, params ["1"] and timestamp "0". The body
                    // "|05;12;40;1" has 11 characters, the header is "$ID1011", and the frame is
                    // "$ID1011|05;12;40;1#".
                    messageHeader = "$"; //Message header char1
                    messageHeader += "I"; //Message header char2
                    messageHeader += httpRequestCmd.DeviceIdCode; 
                    // The length counts the whole body including its leading '|', but not the
                    // header or the '#'.
                    messageHeader += Convert.ToString(messageContent.Length).PadLeft(
                        Convert.ToInt32(DalleDexParserConstants.BODY_LEN_FIELD_LEN), '0');
                    // A timestamp equal to "0" leaves the field out; any other string is appended
                    // directly after the length field.
                    if (String.Compare(Convert.ToString(httpRequestCmd.TimeStamp), "0") != 0)
                    {
                        messageHeader += Convert.ToString(httpRequestCmd.TimeStamp);
                    }

                    string messageTail = "#"; //Message tail char

                    messageString = messageHeader + messageContent + messageTail;

                    _log.Debug("Built COMMAND TCP message for slave: " + messageString);

                    // Encoding.ASCII writes '?' in place of any non-ASCII character.
                    byte[] data = Encoding.ASCII.GetBytes(messageString);
                    client.GetStream().Write(data, 0, data.Length);
                    // Reached only after Write returns; if the write throws, the request is not
                    // forwarded.
                    SendMessageToWebService(httpRequestCmd);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
            return null;
        }

        /// <summary>
        /// A parameter request can be split across several 'S' frames, each filled up to a budget.
        /// All frames go out on the same connection before a single forward to the web service. The
        /// early-exit and exception cases match the command path.
        /// </summary>
        private string ProcessHttpRequestPar(NorleVia httpRequestPar)
        {
            try
            {
                string messageString = null;
                string messageHeader = null;
                // Budget counter for the current frame; it restarts at 0 for each new frame.
                int j = 0;
                // Set once every parameter has been placed, which ends both loops.
                bool exitChains = false;

                // Parameter ids and values are checked below as well, since each is written into
                // the body.
                bool invalidField = ContainsFrameDelimiter(httpRequestPar.DeviceIdCode, httpRequestPar.SlaveIdDest,
                    httpRequestPar.TimeStamp);
                if (!invalidField && httpRequestPar.Params != null)
                {
                    for (int k = 0; k < httpRequestPar.Params.Count; k++)
                    {
                        if (ContainsFrameDelimiter(httpRequestPar.Params[k].parId, httpRequestPar.Params[k].parValue))
                        {
                            invalidField = true;
                            break;
                        }
                    }
                }
                if (invalidField)
                {
                    _log.Warn("TalrilixProcessor: PARAMETERS request contains frame delimiter characters, discarded");
                    return null;
                }

                DeviceConnection connection = ConnectionsMap.Instance.GetConnection<TcpConnection>(httpRequestPar.DeviceIdCode);
                TcpClient client = connection.TcpClient;

                if (client.Connected)
                {
                    // Each pass builds and sends one frame. Only the inner loop advances i, so
                    // each frame continues from the first parameter the previous frame left out.
                    for (int i = 0; (exitChains == false) && (i < httpRequestPar.Params.Count) ; )
                    {
                        _log.Debug("Building PARAMETERS TCP message for slave!");
                        string messageContent = "|";
                        messageContent += httpRequestPar.SlaveIdDest.PadLeft(Convert.ToInt32(DalleDexParserConstants.SLAVE_ID_FIELD_LEN), '0');

                        if (httpRequestPar.Params != null)
                        {
                            // j grows, per parameter, by 1 plus the whole current body length, and
                            // the frame closes once j reaches MAX_BODY_LENGTH. Example: body "|05"
                            // plus "a=1" gives "|05;a=1" (7 characters), so j = 1 + 7 = 8; adding
                            // "b=2" gives 11 characters, so j = 8 + 1 + 11 = 20. The test comes
                            // before adding, so each frame takes at least one parameter.
                            for (j = 0; (exitChains == false) && (j < Convert.ToInt32(DalleDexParserConstants.MAX_BODY_LENGTH)); )
                            {
                                if (i < httpRequestPar.Params.Count)
                                {
                                    messageContent += ";";
                                    j++;
                                    messageContent += httpRequestPar.Params[i].parId;
                                    messageContent += "=";
                                    messageContent += httpRequestPar.Params[i].parValue;
                                    i++;
                                    // Adds the cumulative body length, not just the new
                                    // parameter's length, which is why j rises faster than the
                                    // body grows.
                                    j += messageContent.Length;
                                }
                                else
                                    exitChains = true;
                            }
                        }

                        // Same header layout as the command frame, with type 'S'. The length
                        // covers only this frame's part of the parameters.
                        messageHeader = "$"; //Message header char1
                        messageHeader += "S"; //Message header char2
                        messageHeader += httpRequestPar.DeviceIdCode;
                        messageHeader += Convert.ToString(messageContent.Length).PadLeft(
                            Convert.ToInt32(DalleDexParserConstants.BODY_LEN_FIELD_LEN), '0');
                        if (String.Compare(Convert.ToString(httpRequestPar.TimeStamp), "0") != 0)
                        {
                            messageHeader += Convert.ToString(httpRequestPar.TimeStamp);
                        }

                        string messageTail = "#"; //Message tail char

                        messageString = messageHeader + messageContent + messageTail;

                        _log.Debug("Built PARAMETERS TCP message for slave: " + messageString);

                        byte[] data = Encoding.ASCII.GetBytes(messageString);
                        client.GetStream().Write(data, 0, data.Length);
                    }
                    // Called once per request after all frames are written, not once per frame.
                    SendMessageToWebService(httpRequestPar);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the device id code of the last frame in the batch that parsed successfully, or
        /// of the last 'F' frame. A later frame overwrites an earlier one's id.
        /// </summary>
        private string ProcessByteArray(byte[] data)
        {
            string devIdCode = null;

            // Code page 437 maps every byte value to exactly one character, so any input decodes
            // and the string length equals the byte count.
            String received = Encoding.GetEncoding(EXTENDED_ASCII_CODE_PAGE).GetString(data);

            // The router receives the whole decoded text before any splitting or type check,
            // including text that is later rejected here.
            PacketsRouterMqtt.GetInstance().ManageFmMessages(received);
            
            _log.Debug("TalrilixProcessor: Received " + received);

            // Splitting on '#' removes each frame's tail; whatever follows the last '#', often an
            // empty string, becomes one more piece.
            string[] messages = received.Split(new char[] { '#' });

            foreach (string message in messages)
            {
                // Pieces shorter than two characters or not starting with '$' are skipped without
                // logging, which covers the empty piece after a final '#'.
                if(message.Length > 1 && message[0] == '$')
                {
                    // 'F' frames are still handled below; they only skip the separator and the
                    // Info log.
                    if(message[1] != 'F')
                    {
                        _log.Debug("-------------------------------------------");
                        _log.Info("Processing string " + message);
                    }

                    // The character after '$' selects the parser. Every parser receives the text
                    // after "$" and that type character.
                    switch (message[1])
                    {
                        case 'A':
                            DalleDexParserCmdAck cmdAckParser = new DalleDexParserCmdAck();
                            DalleDexCmdAck cmdAckMsg = new DalleDexCmdAck();
                            // Trim can only remove trailing whitespace here, because the first
                            // character is known to be '$'.
                            cmdAckParser.ReceivedMsgString = message.Trim().Substring(2);
                            // ProcessMsg fills the message through ref and reports success. On
                            // success the acknowledgement is logged, POSTed to the command
                            // acknowledgement service, and its device id becomes the candidate
                            // return value.
                            if (cmdAckParser.ProcessMsg(ref cmdAckMsg))
                            {
                                _log.Debug("TalrilixProcessor: messaggio di ack comando ricevuto OK!");
                                LogCmdAckMsg(cmdAckMsg);
                                SendCmdAckMsg(cmdAckMsg);
                                devIdCode = cmdAckMsg.DeviceIdCode;
                            }
                            else
                            {
                                _log.Error("TalrilixProcessor: ERRORE ricezione messaggio di ack comando ricevuto!");
                            }
                            break;
                        case 'E':
                            DalleDexParserParAck parAckParser = new DalleDexParserParAck();
                            DalleDexParAck parAckMsg = new DalleDexParAck();
                            // Same steps as the command acknowledgement, but without the detailed
                            // log and posted to the parameter acknowledgement client.
                            parAckParser.ReceivedMsgString = message.Trim().Substring(2);
                            if (parAckParser.ProcessMsg(ref parAckMsg))
                            {
                                _log.Debug("TalrilixProcessor: messaggio di ack parametro ricevuto OK!");
                                SendParAckMsg(parAckMsg);
                                devIdCode = parAckMsg.DeviceIdCode;
                            }
                            else
                            {
                                _log.Error("TalrilixProcessor: ERRORE ricezione messaggio di ack parametro ricevuto!");
                            }
                            break;
                        case 'C':
                            DalleDexParserConfig configParser = new DalleDexParserConfig();
                            DalleDexConfig configMsg = new DalleDexConfig();
                            // Configuration frames are posted to the configuration web service.
                            configParser.ReceivedMsgString = message.Trim().Substring(2);
                            if (configParser.ProcessMsg(ref configMsg))
                            {
                                _log.Debug("TalrilixProcessor: messaggio di configurazione ricevuto OK!");

                                SendConfigMsg(configMsg);
                                devIdCode = configMsg.DeviceIdCode;
                            }
                            else
                            {
                                _log.Error("TalrilixProcessor: ERRORE ricezione messaggio di configurazione!");
                            }
                            break;

                        case 'O':
                            DalleDexParserOpStatus opStatusParser = new DalleDexParserOpStatus();
                            DalleDexOpStatus opStatusMsg = new DalleDexOpStatus();
                            // Operational status frames are posted to the operational status web
                            // service.
                            opStatusParser.ReceivedMsgString = message.Trim().Substring(2);
                            if (opStatusParser.ProcessMsg(ref opStatusMsg))
                            {
                                _log.Debug("TalrilixProcessor: messaggio di stato operativo ricevuto OK!");

                                SendOpStatusMsg(opStatusMsg);
                                devIdCode = opStatusMsg.DeviceIdCode;
                            }
                            else
                            {
                                _log.Error("TalrilixProcessor: ERRORE ricezione messaggio di stato operativo!");
                            }
                            break;

                        case 'V':
                            DalleDexParserProcVar procVarParser = new DalleDexParserProcVar();
                            DalleDexProcVar procVarMsg = new DalleDexProcVar();
                            // Process variable frames are posted to the process variables web
                            // service.
                            procVarParser.ReceivedMsgString = message.Trim().Substring(2);
                            if (procVarParser.ProcessMsg(ref procVarMsg))
                            {
                                _log.Debug("TalrilixProcessor: messaggio di variabili di processo ricevuto OK!");

                                SendProcVarMsg(procVarMsg);
                                devIdCode = procVarMsg.DeviceIdCode;

                            }
                            else
                            {
                                _log.Error("TalrilixProcessor: ERRORE ricezione messaggio di variabili di processo!");
                            }
                            break;
                        case 'F':
                            // 'F' frames are not parsed here; the device id comes from the router,
                            // which already received the whole text before splitting.
                            devIdCode = PacketsRouterMqtt.GetInstance().GetLatestDeviceId();
                            break;

                        default:
                            // An unknown type character is logged as an error, and devIdCode keeps
                            // whatever an earlier frame set.
                            _log.Error("TalrilixProcessor: ERRORE messaggio non valido!");
                            break;
                    }
                }                
            }
            // Null when no frame in the batch parsed successfully and none was of type 'F'.
            return devIdCode;
        }

        /// <summary>
        /// Logs the header fields that every parsed message type shares; each detailed logger calls
        /// it first.
        /// </summary>
        private void LogMsgBase(DalleDexBase rcvdMessage)
        {
            _log.Debug("Device ID Code: " + rcvdMessage.DeviceIdCode);
            _log.Debug("Body Length: " + rcvdMessage.BodyLength.ToString());
            _log.Debug("Timestamp: " + rcvdMessage.TimeStamp);
        }

        /// <summary>
        /// Loops NumOfSlaves times over SlavesType, so that array must hold at least NumOfSlaves
        /// entries.
        /// </summary>
        private void LogConfigMsg(DalleDexConfig rcvdMessageConfig)
        {
            _log.Debug("Dettagli messaggio configurazione:");

            LogMsgBase(rcvdMessageConfig);

            _log.Debug("Number of slaves: " + rcvdMessageConfig.NumOfSlaves.ToString());
            _log.Debug("Device Type: " + rcvdMessageConfig.DeviceType);

            for (int i = 0; i < rcvdMessageConfig.NumOfSlaves; i++)
            {
                _log.Debug("Slave " + i.ToString() + " type: " + rcvdMessageConfig.SlavesType[i]);
            }
        }

        /// <summary>
        /// Loops over SlavesStatus.Length, not NumOfSlaves, so both counts are logged
        /// independently.
        /// </summary>
        private void LogOpStatusMsg(DalleDexOpStatus rcvdMessageOpStatus)
        {
            _log.Debug("Dettagli messaggio stato operativo:");

            LogMsgBase(rcvdMessageOpStatus);

            _log.Debug("Number of slaves: " + rcvdMessageOpStatus.NumOfSlaves.ToString());
            _log.Debug("Diagnostic byte: " + rcvdMessageOpStatus.DiagnosticByte);

            for (int i = 0; i < rcvdMessageOpStatus.SlavesStatus.Length; i++)
            {
                _log.Debug("Slave " + i.ToString() + " ID: " + rcvdMessageOpStatus.SlavesStatus[i].slaveId);
                _log.Debug("Slave " + i.ToString() + " macro oper. status: " + rcvdMessageOpStatus.SlavesStatus[i].slaveOpMacroStatus);
                _log.Debug("Slave " + i.ToString() + " oper. status: " + rcvdMessageOpStatus.SlavesStatus[i].slaveOpStatus);
                _log.Debug("Slave " + i.ToString() + " alarms: " + rcvdMessageOpStatus.SlavesStatus[i].slaveAlarms);
            }
        }

        /// <summary>
        /// Each slave's variables are logged inside their own try, so an exception there is logged
        /// and the next slave is still processed.
        /// </summary>
        private void LogProcVarMsg(DalleDexProcVar rcvdMessageProcVar)
        {
            _log.Debug("Dettagli messaggio stato operativo:");

            LogMsgBase(rcvdMessageProcVar);

            _log.Debug("Number of slaves: " + rcvdMessageProcVar.NumOfSlaves.ToString());

            for (int i = 0; i < rcvdMessageProcVar.SlaveVars.Length; i++)
            {
                _log.Debug("Slave " + i.ToString() + " ID: " + rcvdMessageProcVar.SlaveVars[i].slaveId);

                try
                {
                    for (int j = 0; j < rcvdMessageProcVar.SlaveVars[i].variables.Length; j++)
                    {
                        _log.Debug("  Var " + j.ToString() + " ID: " + rcvdMessageProcVar.SlaveVars[i].variables[j].varId);
                        _log.Debug("  Var " + j.ToString() + " Value: " + rcvdMessageProcVar.SlaveVars[i].variables[j].varValue);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Logs the header plus the command id, progress number and result of a command
        /// acknowledgement.
        /// </summary>
        private void LogCmdAckMsg(DalleDexCmdAck rcvdMessageCmdAck)
        {
            _log.Debug("Dettagli messaggio esito comando:");

            LogMsgBase(rcvdMessageCmdAck);

            _log.Debug("Command Id: " + rcvdMessageCmdAck.CmdId);
            _log.Debug("Command Progr. Num.: " + rcvdMessageCmdAck.CmdNum);
            _log.Debug("Command Result: " + rcvdMessageCmdAck.CmdResult);
        }

        /// <summary>
        /// Same per-slave try pattern as the process variable logger, listing parameter ids and
        /// values.
        /// </summary>
        private void LogParAckMsg(DalleDexParAck rcvdMessageParAck)
        {
            _log.Debug("Dettagli messaggio esito parametro:");

            LogMsgBase(rcvdMessageParAck);

            for (int i = 0; i < rcvdMessageParAck.SlavePars.Length; i++)
            {
                _log.Debug("Slave " + i.ToString() + " ID: " + rcvdMessageParAck.SlavePars[i].slaveId);

                try
                {
                    for (int j = 0; j < rcvdMessageParAck.SlavePars[i].parameters.Length; j++)
                    {
                        _log.Debug("  Par " + j.ToString() + " ID: " + rcvdMessageParAck.SlavePars[i].parameters[j].parId);
                        _log.Debug("  Par " + j.ToString() + " Value: " + rcvdMessageParAck.SlavePars[i].parameters[j].parValue);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Pattern shared by the five Send methods: build a POST with JSON headers, serialize once
        /// for the debug log, attach the object as the JSON body, and call ExecuteAsync with an
        /// empty callback, so the response is never examined. The catch covers only exceptions
        /// thrown while building or starting the request.
        /// </summary>
        private void SendConfigMsg(DalleDexConfig rcvdMessageConfig)
        {
            try
            {
                var request = new RestRequest(Method.POST) { JsonSerializer = new JsonSerializer() };
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/json");
                request.RequestFormat = DataFormat.Json;

                // Serialized here only for the log; AddJsonBody serializes the object again when
                // the request is sent.
                string msgBody = request.JsonSerializer.Serialize(rcvdMessageConfig);
                _log.Debug("ConfigMsg msg json: " + msgBody);

                request.AddJsonBody(rcvdMessageConfig);

                _restClientConf.ExecuteAsync(request, response => {
                });
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
        }

        private void SendOpStatusMsg(DalleDexOpStatus rcvdMessageOpStatus)
        {
            try
            {
                var request = new RestRequest(Method.POST) { JsonSerializer = new JsonSerializer() };
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/json");
                request.RequestFormat = DataFormat.Json;

                string msgBody = request.JsonSerializer.Serialize(rcvdMessageOpStatus);
                _log.Debug("OpStatus msg json: " + msgBody);

                request.AddJsonBody(rcvdMessageOpStatus);                

                // startTime and endTime bracket only the ExecuteAsync call, which returns before
                // the response arrives, so the logged figure is dispatch time, not round trip.
                DateTime startTime = DateTime.Now;

                _restClientOpStatus.ExecuteAsync(request, response => {
                });

                DateTime endTime = DateTime.Now;

                _log.Debug("TalrilixProcessor: SendOpStatusMsg req time {0}", (endTime - startTime).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
        }

        private void SendProcVarMsg(DalleDexProcVar rcvdMessageProcVar)
        {
            try
            {
                var request = new RestRequest(Method.POST) { JsonSerializer = new JsonSerializer() };
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/json");
                request.RequestFormat = DataFormat.Json;

                string msgBody = request.JsonSerializer.Serialize(rcvdMessageProcVar);
                _log.Debug("ProcVarMsg msg json: " + msgBody);

                request.AddJsonBody(rcvdMessageProcVar);

                // Posted to the process variables service; the response is not examined.
                _restClientProcVars.ExecuteAsync(request, response => {
                });
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
        }

        private void SendCmdAckMsg(DalleDexCmdAck rcvdMessageCmdAck)
        {
            try
            {
                var request = new RestRequest(Method.POST) { JsonSerializer = new JsonSerializer() };
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/json");
                request.RequestFormat = DataFormat.Json;

                string msgBody = request.JsonSerializer.Serialize(rcvdMessageCmdAck);
                _log.Debug("CmdAck msg json: " + msgBody);

                request.AddJsonBody(rcvdMessageCmdAck);

                // Command acknowledgements go to the acknowledgement client, not to the
                // insert-command client used by SendMessageToWebService.
                _restClientAckComando.ExecuteAsync(request, response => {
                });
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
        }

        private void SendParAckMsg(DalleDexParAck rcvdMessageParAck)
        {
            try
            {
                var request = new RestRequest(Method.POST) { JsonSerializer = new JsonSerializer() };
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/json");
                request.RequestFormat = DataFormat.Json;

                string msgBody = request.JsonSerializer.Serialize(rcvdMessageParAck);
                _log.Debug("CmdPar msg json: " + msgBody);

                request.AddJsonBody(rcvdMessageParAck);

                // Parameter acknowledgements go to the acknowledgement client, not to the
                // insert-parameter client.
                _restClientAckParametro.ExecuteAsync(request, response => {
                });
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
        }

        /**
         * Analizza il passato messaggio e lo ritrasmette dove necessario.
         *
         **/
        public void SendMessageToWebService(object msg)
        {
            // Chooses the client by runtime type: LanneTo goes to the insert-command service and
            // NorleVia to the insert-parameter service. Any other object is built and serialized
            // but only logged as unknown, never sent. For LanneTo, CmdNum already holds any
            // counter value that replaced 0.
            try
            {
                RestRequest request;

                request = new RestRequest(Method.POST) { JsonSerializer = new JsonSerializer() };
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/json");
                request.RequestFormat = DataFormat.Json;

                string msgBody = request.JsonSerializer.Serialize(msg);
                _log.Debug("Msg json: " + msgBody);

                request.AddJsonBody(msg);

                // Measures only how long starting the request takes, since the empty callback runs
                // later.
                DateTime startTime = DateTime.Now;

                switch (msg)
                {
                    case LanneTo httpRequestCmd:
                        _restClientInsComando.ExecuteAsync(request, response => {
                        });
                        break;

                    case NorleVia httpRequestPar:
                        _restClientInsParametro.ExecuteAsync(request, response => {
                        });
                        break;

                    default:
                        _log.Warn("TalrilixProcessor: Received unknown data");
                        break;
                }

                DateTime endTime = DateTime.Now;

                _log.Debug("TalrilixProcessor: SendMessageToWebService req time {0}", (endTime - startTime).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                _log.ErrorException(ex);
            }
        }

        /// <summary>
        /// Anche se non è il metodo ufficiale per startare le task nel processor, posso startare alcuni task.
        /// </summary>
        /// <returns></returns>
        public override bool OnStart()
        {
            // Starts the router singleton that the constructor configured through MqttTaskConfig;
            // the method returns true unless Start throws.
            PacketsRouterMqtt.GetInstance().Start();
            return true;
        }

        /// <summary>
        /// Anche se non è il metodo ufficiale per stoppare le task nel processor, posso stoppare alcuni task.
        /// </summary>
        /// <returns></returns>
        public override void OnStop()
        {
            // Stops the same router singleton that OnStart started.
            PacketsRouterMqtt.GetInstance().Stop();
        }
        #endregion
    }
}
