/*
 * Links one board on a serial (virtual COM) port to a TCP peer, and also runs a firmware-upgrade
 * exchange over a second stream on the same port name. Bytes from the port are cut into frames
 * that start with '$' and end with '#'. Each frame is queued and parsed, which fills in the device
 * id, type, firmware version and any Wi-Fi or testing answer, and frames of the forwarded types
 * are written to the socket. A background thread reads the socket and writes what it gets straight
 * back to the port, and the TcpClient field is created, replaced and cleared both by that thread
 * and by the serial event handler. Init comes before StartRouting, StopRouting ends the thread and
 * closes both links, and every upgrade method uses the stream that StartUsbFwUpgrade opens.
 */
using CalraLio;
using CyleLin.Drvi;
using FenriRio.Core.Logging;
using RJCP.IO.Ports;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UpgradeFwManager;

namespace CyleLin
{
    /// <summary>
    /// One instance serves one port. Public methods run on the caller's thread, tcpReceive runs on
    /// its own background thread, and sp_DataReceived runs on the serial library's event thread, so
    /// most fields below are read and written from more than one thread.
    /// </summary>
    public class PacketsRouter
    {
        /// <summary>
        /// Static, so every router instance writes to the same named logger. LOGGER is a const, so
        /// its value is already available here even though it is declared on the next line.
        /// </summary>
        private static NLogLogger m_log = new NLogLogger(LOGGER);
        private const string LOGGER = "PacketsRouterLogger";
        private string _deviceName;
        private string _devicePort;
        private string _dalveriaAddress;
        private int _dalveriaPort;
        /// <summary>
        /// Written by ParseBoardMsg when a reply is parsed and read out by the Read methods.
        /// Because the two structs are value-type fields, their members are changed in place.
        /// </summary>
        private BoardWifiParams _boardWifiParams;
        private BoardTestingCommands _boardTestingCommands;
        /// <summary>
        /// _sp carries the routing traffic. _spFwUp is a separate stream on the same port name and
        /// is used only by the upgrade methods.
        /// </summary>
        private SerialPortStream _sp;
        private SerialPortStream _spFwUp;
        private TcpClient _tcpClient;
        private Thread _clientReceiveThread;
        /// <summary>
        /// Empty until ParseBoardMsg reads it from a CONFIG, STATUS_OP or PROC_VAR frame. The
        /// Wi-Fi, DAC and read-request frames are addressed with it, so until then they go out with
        /// an empty id.
        /// </summary>
        private string _deviceId;
        private string _deviceType;
        private string _deviceFwVersion;
        private string _boardId;
        /// <summary>
        /// Unix time in seconds of the last port opening or the last forwarded frame.
        /// CheckUSBOpening closes the port once this is older than Const.SECS_RCV_USB_TIMER.
        /// </summary>
        private long _recvUSBTimestamp;
        /// <summary>
        /// When set, StopRouting closes the port without writing the USB-off frame first. The flag
        /// stays as set until changed again.
        /// </summary>
        private bool _skipUsbDisactivation;
        private string _usbRecvTail = "";   // a frame begun in the last USB read, not yet complete

        /// <summary>
        /// Scratch text shared by every method on every thread. It only holds the string formatted
        /// just before each WriteToLog call.
        /// </summary>
        private string logMsg = "";

        /// <summary>
        /// Set by StopRouting to end the tcpReceive loop. StartRouting clears it before it starts a
        /// new thread.
        /// </summary>
        private bool Terminated { get; set; }

        /// <summary>
        /// Holds every frame matched in serial input, before any type filtering. GetRecvUsbMsg
        /// removes them one at a time.
        /// </summary>
        ConcurrentQueue<string> _queueRecvUsb = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds every chunk of text read from the socket, including chunks that were not written
        /// to the port. GetSendUsbMsg removes them one at a time.
        /// </summary>
        ConcurrentQueue<string> _queueSendUsb = new ConcurrentQueue<string>();

        // 2020-11-30: now msgs with CRC type = 1 are sent with ASCII extended page code 437
        // in order to display correctly also the extended ASCII chars
        private const int ASCII_EXTENDED_CODE_PAGE = 437;

        /// <summary>
        /// Milliseconds passed to Task.Wait after ConnectAsync, both in tcpReceive and in
        /// sp_DataReceived. When the wait runs out the call just returns, and the Connected check
        /// that follows decides what happens next.
        /// </summary>
        private const int TOUT_CONNECT_UVIX = 7000;

        /// <summary>
        /// Returned by ParseBoardMsg. sp_DataReceived sends the five types CONFIG through
        /// SET_PARAMETERS_ECHO over TCP and only logs the others.
        /// </summary>
        private enum BoardMsgType
        {
            // New messages
            WIFI_NETW_PARAMS,
            // Listed in the manual
            CONFIG,
            PROC_VAR,
            STATUS_OP,
            COMMAND_ECHO,
            SET_PARAMETERS_ECHO,
            // Other
            TESTING_COMMAND_RESP,
            ERROR
        }

        /// <summary>
        /// Variable codes found in the "000" part of a $U frame. Codes 5 and 6 each have two names
        /// with the same value, so a switch can carry only one name per value, and ParseBoardMsg
        /// picks the meaning by other means.
        /// </summary>
        private enum TestCommVar
        {
            TCV_WIFI_SSID = 1,
            TCV_WIFI_PWD = 2,
            TCV_WIFI_HOST_NAME = 3,
            TCV_WIFI_HOST_PORT = 4,
            TCV_SENSOR_PRESSURE_VALUE = 5,
            TCV_ADC_OUTPUT = 6,
            TCV_WIFI_MAC_ADDRESS = 5,
            TCV_WIFI_MESSAGE_RATE = 6
        }
        /// <summary>
        /// The last Wi-Fi answer parsed from a $U frame. gotAnswerFromBoard is raised when the SSID
        /// code arrives and lowered by ReadBoardWifiParameters or ResetWifiParams.
        /// </summary>
        private struct BoardWifiParams
        {
            public string ssid;
            public string pwd;
            public string hostName;
            public string hostPort;
            public bool gotAnswerFromBoard;
            public string macAddress;
            public string messageRate;
        }
        /// <summary>
        /// The last sensor pressure or ADC answer. gotAnswerFromBoard is raised when code 5 or 6
        /// arrives without a code 1 before it, and lowered by ReadBoardTestingCommands or
        /// ResetTestingCommands.
        /// </summary>
        private struct BoardTestingCommands
        {
            public string sensorPressure;
            public string adcOutput;
            public bool gotAnswerFromBoard;
        }

        /// <summary>
        /// Stores the port and the TCP endpoint, and clears everything learned from earlier traffic
        /// so ParseBoardMsg fills it in again from the next frames. It leaves any open port, socket
        /// or thread as they are.
        /// </summary>
        public void Init(string deviceName, string devicePort, string dalveriaAddress, int dalveriaPort)
        {
            logMsg = string.Format("Init> Initialised object for new COM to handle: Device port={0} - Device name={1}", devicePort, deviceName);
            WriteToLog(logMsg, LogLevel.Info);

            this._deviceName = deviceName;
            this._devicePort = devicePort;
            // Set to null rather than empty: IsDevWithNumberingEnabled tests for null to tell that
            // no CONFIG frame has been seen yet, while the id fields are tested with
            // IsNullOrEmpty.
            this._deviceType = null;
            this._deviceFwVersion = null;
            this._deviceId = "";
            this._boardId = "";
            this._dalveriaAddress = dalveriaAddress;
            this._dalveriaPort = dalveriaPort;
            this.Terminated = false;
            ResetWifiParams();
            ResetTestingCommands();
        }

        /// <summary>
        /// Starts the MQTT singleton, the TCP receive thread and the serial port. The client and
        /// thread are created only when no client exists, and the port object and its DataReceived
        /// handler only once, so repeated calls reopen the port without attaching a second handler.
        /// Exceptions are logged and not thrown to the caller.
        /// </summary>
        public void StartRouting()
        {
            try
            {
                // The MQTT singleton is started on every call, even when the TCP part already
                // exists.
                PacketsRouterMqtt.GetInstance().Start();
                if (_tcpClient == null)
                {
                    Terminated = false;
                    // The new client is not connected here; tcpReceive connects it on its first
                    // pass.
                    _tcpClient = new TcpClient();
                    _clientReceiveThread = new Thread(new ThreadStart(tcpReceive));
                    // A background thread, so it does not keep the process alive if StopRouting is
                    // never called.
                    _clientReceiveThread.IsBackground = true;
                    _clientReceiveThread.Start();
                    logMsg = string.Format("StartRouting> Port {0} ===> Routing STARTED", _devicePort);
                    WriteToLog(logMsg, LogLevel.Info);
                }
                if (_sp == null)
                {
                    // Created once per router and kept after StopRouting, which only closes it.
                    this._sp = new SerialPortStream(_devicePort);
                    _sp.DataReceived += new EventHandler<SerialDataReceivedEventArgs>(sp_DataReceived);
                }
                // Runs on every call, so after StopRouting the same port object is opened again.
                this._sp.OpenDirect();
                // A short pause before IsOpen is read; that check decides whether the USB-on frame
                // is sent.
                Thread.Sleep(15);
                if (this._sp.IsOpen)
                {
                    // Starting the inactivity clock here gives the board Const.SECS_RCV_USB_TIMER
                    // seconds to send a forwarded frame before CheckUSBOpening closes the port.
                    _recvUSBTimestamp = GetCurrentTimestamp();
                    string msgFrame = Const.MSG_BODY_USB_ON;
                    int msgFrameLen = msgFrame.Length;
                    // The body length is written as decimal digits, left-padded with zeros to
                    // Const.MSG_LEN_BODY_LENGTH. With a width of 3, a 12-character body gives
                    // "012"; a longer number is not cut. The default device id is used here
                    // because the board's own id is not known yet.
                    string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                    string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, Const.MSG_DEFAULT_DEVICE_ID, msgFrameLenStr, msgFrame);
                    this._sp.Write(msg);
                    logMsg = string.Format("StartRouting> Port {0} ===> Message sent on USB: {1}", _devicePort, msg);
                    WriteToLog(logMsg, LogLevel.Debug);
                    logMsg = string.Format("StartRouting> Port {0} ===> COM opened", _devicePort);
                    WriteToLog(logMsg, LogLevel.Info);
                }
                else
                {
                    logMsg = string.Format("StartRouting> Port {0} ===> Unable to open COM", _devicePort);
                    WriteToLog(logMsg, LogLevel.Warn);
                }

            }
            catch (Exception e)
            {
                logMsg = string.Format("StartRouting> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                WriteToLog(logMsg, LogLevel.Error);
            }
        }

        /// <summary>
        /// Only StopRouting reads this flag.
        /// </summary>
        public void SkipUsbDisactivation(bool skip)
        {
            _skipUsbDisactivation = skip;
        }

        /// <summary>
        /// Stops the receive thread first, then closes the socket, then sends USB-off (unless
        /// skipped) and closes the port, and finally stops the MQTT singleton. _sp is closed but
        /// kept, so StartRouting can reopen it. _tcpClient is set to null, so StartRouting will
        /// start a new thread.
        /// </summary>
        public void StopRouting()
        {
            try
            {
                if (_tcpClient != null)
                {
                    try
                    {
                        Terminated = true;
                        // Join waits for the current pass of the loop to finish. That pass can
                        // include a connect wait of up to TOUT_CONNECT_UVIX ms, a read timeout and
                        // the 100 ms sleep.
                        _clientReceiveThread.Join();
                        // GetStream is called only while the client is connected, because on a
                        // disconnected client it throws InvalidOperationException.
                        NetworkStream nStream = _tcpClient.Connected ? _tcpClient.GetStream() : null;
                        if (nStream != null)
                            nStream.Close();
                        _tcpClient.Close();
                        _tcpClient = null;
                        logMsg = string.Format("StopRouting> Port {0} ===> STOPPED routing", _devicePort);
                        WriteToLog(logMsg, LogLevel.Info);
                    }
                    catch (InvalidOperationException ex1)
                    {
                        logMsg = string.Format("StopRouting> Port {0} ===> InvOpEXCEPTION:{1}", _devicePort, ex1);
                        WriteToLog(logMsg, LogLevel.Error);
                    }
                    catch (Exception e)
                    {
                        logMsg = string.Format("StopRouting> Port {0} ===> GEN.EXCEPTION:{1}", _devicePort, e);
                        WriteToLog(logMsg, LogLevel.Error);
                    }
                }

                // IsVirtualComOpen also handles a null _sp; the extra test keeps the frame from
                // being built when no port was ever created.
                if ((_sp != null) && (IsVirtualComOpen()))
                {
                    string msgFrame = Const.MSG_BODY_USB_OFF;
                    int msgFrameLen = msgFrame.Length;
                    string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                    string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, Const.MSG_DEFAULT_DEVICE_ID, msgFrameLenStr, msgFrame);
                    try
                    {
                        if (!_skipUsbDisactivation)
                        {
                            _sp.Write(msg);
                            logMsg = string.Format("StopRouting> Port {0} ===> Message sent on USB: {1}", _devicePort, msg);
                            WriteToLog(logMsg, LogLevel.Debug);
                        }
                        _sp.Close();
                        logMsg = string.Format("StopRouting> Port {0} ===> COM closed", _devicePort);
                        WriteToLog(logMsg, LogLevel.Info);
                    }
                    catch (IOException ex2)
                    {
                        // The port is closed even when writing the USB-off frame fails, so the
                        // next StartRouting starts from a closed port.
                        logMsg = string.Format("StopRouting> Port {0} ===> IOEXCEPTION:{1}", _devicePort, ex2);
                        WriteToLog(logMsg, LogLevel.Error);
                        _sp.Close();
                        logMsg = string.Format("StopRouting> Port {0} ===> COM closed", _devicePort);
                        WriteToLog(logMsg, LogLevel.Info);
                    }
                }
                // Reached even when the TCP or serial step failed, because those steps catch their
                // own exceptions.
                PacketsRouterMqtt.GetInstance().Stop();
            }
            catch (Exception e)
            {
                logMsg = string.Format("StopRouting> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                WriteToLog(logMsg, LogLevel.Error);
            }
        }


        /// <summary>
        /// Meant to be called periodically. A closed port is closed and reopened, and if that works
        /// the USB-on frame is sent again and the inactivity clock restarts. An open port whose
        /// last forwarded frame is too old is closed, so the next call reopens it. Returns false
        /// only when an exception was caught; a port that stays closed still returns true.
        /// </summary>
        public bool CheckUSBOpening()
        {
            bool result = true;
            try
            {
                if (!IsVirtualComOpen())
                {
                    logMsg = string.Format("CheckUSBOpening> Port {0} ===> COM appears closed, an attempt to open it is performed", _devicePort);
                    WriteToLog(logMsg, LogLevel.Warn);
                    if (_sp != null)
                    {
                        _sp.Close();
                        _sp.OpenDirect();
                    }
                    if (IsVirtualComOpen())
                    {
                        _recvUSBTimestamp = GetCurrentTimestamp();
                        string msgFrame = Const.MSG_BODY_USB_ON;
                        int msgFrameLen = msgFrame.Length;
                        string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                        string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, Const.MSG_DEFAULT_DEVICE_ID, msgFrameLenStr, msgFrame);
                        _sp.Write(msg);
                        logMsg = string.Format("CheckUSBOpening> Port {0} ===> Message sent on USB: {1}", _devicePort, msg);
                        WriteToLog(logMsg, LogLevel.Debug);
                        logMsg = string.Format("CheckUSBOpening> Port {0} ===> COM opened", _devicePort);
                        WriteToLog(logMsg, LogLevel.Info);
                    }
                    else
                    {
                        logMsg = string.Format("CheckUSBOpening> Port {0} ===> Unable to open COM", _devicePort);
                        WriteToLog(logMsg, LogLevel.Warn);
                    }

                }
                else
                {
                    // Example: with the last activity at 1000 s and a timer of 60 s, the port is
                    // closed once the clock reads 1061, because 1060 < 1061.
                    if (_recvUSBTimestamp + Const.SECS_RCV_USB_TIMER < GetCurrentTimestamp())
                    {
                        _sp.Close();
                        logMsg = string.Format("CheckUSBOpening> Port {0} ===> Timeout expected packets receiving. COM closed", _devicePort);
                        WriteToLog(logMsg, LogLevel.Warn);

                    }


                }
            }
            catch (Exception e)
            {
                logMsg = string.Format("CheckUSBOpening> Port {0} ===> Exception message:{1}", _devicePort, e.Message);
                WriteToLog(logMsg, LogLevel.Warn);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns TcpClient.Connected, which reflects the last socket operation and does not probe
        /// the link; returns false when no client exists.
        /// </summary>
        public bool IsConnectedToDalveria()
        {
            bool result = false;
            try
            {
                if (_tcpClient != null)
                    result = _tcpClient.Connected;
            }
            catch (Exception e)
            {
                logMsg = string.Format("IsConnectedToDalveria> Port {0} ===> Exception message:{1}", _devicePort, e.Message);
                WriteToLog(logMsg, LogLevel.Warn);
            }
            return result;
        }

        public string GetDalveriaAddress()
        {
            // Plain host:port text, so "host" and port 5000 give "host:5000".
            return _dalveriaAddress + ":" + _dalveriaPort;
        }

        public bool IsVirtualComOpen()
        {
            bool result = false;
            try
            {
                if (_sp != null)
                    result = _sp.IsOpen;
            }
            catch (Exception e)
            {
                logMsg = string.Format("IsVirtualComOpen> Port {0} ===> Exception message:{1}", _devicePort, e.Message);
                WriteToLog(logMsg, LogLevel.Warn);
            }
            return result;
        }

        /// <summary>
        /// When the queue is empty, TryDequeue writes null to its out argument. The empty starting
        /// value is therefore overwritten, and callers get null, not "", when nothing is waiting.
        /// </summary>
        public string GetRecvUsbMsg()
        {
            string msg = "";
            _queueRecvUsb.TryDequeue(out msg);
            return msg;
        }

        /// <summary>
        /// Returns null when empty, like GetRecvUsbMsg; each call removes one chunk read from the
        /// socket.
        /// </summary>
        public string GetSendUsbMsg()
        {
            string msg = "";
            _queueSendUsb.TryDequeue(out msg);
            return msg;
        }

        public string GetUsbPort()
        {
            return _devicePort;
        }

        /// <summary>
        /// Returns the device id learned from traffic, which stays empty until ParseBoardMsg has
        /// set it.
        /// </summary>
        public string GetDeviceDesc()
        {
            return _deviceId;
        }

        /// <summary>
        /// Null until a CONFIG frame with a long enough second part has been parsed.
        /// </summary>
        public string GetDeviceType()
        {
            return _deviceType;
        }

        public string GetDeviceFwVersion()
        {
            return _deviceFwVersion;
        }

        public string GetDeviceBoardId()
        {
            return _boardId;
        }

        /// <summary>
        /// Clears every Wi-Fi field and the answer flag, so any answer read later must come from a
        /// frame parsed after this call.
        /// </summary>
        private void ResetWifiParams()
        {
            _boardWifiParams.hostName = string.Empty;
            _boardWifiParams.hostPort = string.Empty;
            _boardWifiParams.pwd = string.Empty;
            _boardWifiParams.ssid = string.Empty;
            _boardWifiParams.gotAnswerFromBoard = false;
            _boardWifiParams.macAddress = string.Empty;
            _boardWifiParams.messageRate = string.Empty;
        }


        /// <summary>
        /// Public so callers can drop a pending answer. The two read-request senders also call it
        /// before they write.
        /// </summary>
        public void ResetTestingCommands()
        {
            _boardTestingCommands.sensorPressure = string.Empty;
            _boardTestingCommands.adcOutput = string.Empty;
            _boardTestingCommands.gotAnswerFromBoard = false;
        }

        /// <summary>
        /// Sends the four Wi-Fi settings as one frame addressed with the learned device id. Nothing
        /// is sent while the port is closed, and the caller is not told either way.
        /// </summary>
        public void SendUsbWifiParamsSet(string WifiSsid, string WifiPwd, string WifiDalveriaIp, string WifiDalveriaPort)
        {
            if (IsVirtualComOpen())
            {
                try
                {
                    // Build packet TestComm write to be sent to board
                    string msgFrame = string.Format(Const.MSG_BASE_BODY_TO_SET_USB_WIFI_PARAM, WifiSsid, WifiPwd, WifiDalveriaIp, WifiDalveriaPort);
                    int msgFrameLen = msgFrame.Length;
                    string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                    string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, _deviceId, msgFrameLenStr, msgFrame);
                    _sp.Write(msg);
                    // A separate copy is built for the log with the password shown as ****, so the
                    // log does not carry it while the port gets the real value.
                    string msgForLog = string.Format("$I{0}{1}|000;WNS;1;{2};****;{3};{4}#", _deviceId, msgFrameLenStr, WifiSsid, WifiDalveriaIp, WifiDalveriaPort);
                    logMsg = string.Format("SendUsbWifiParamsSet> Port {0} ===> Message sent on USB: {1}", _devicePort, msgForLog);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbWifiParamsSet> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// The value is inserted into the body template first, and the length prefix is then
        /// counted from the finished body.
        /// </summary>
        public void SendUsbDacSourceSet(string DacSource)
        {
            if (IsVirtualComOpen())
            {
                try
                {
                    // Build packet to be sent to board
                    string msgFrame = string.Format(Const.MSG_BASE_BODY_TO_SET_USB_DAC_SOURCE, DacSource); //  3 for [SS] sensor pressure
                    int msgFrameLen = msgFrame.Length;
                    string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                    string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, _deviceId, msgFrameLenStr, msgFrame);
                    _sp.Write(msg);
                    logMsg = string.Format("SendUsbDacSourceSet> Port {0} ===> Message sent on USB: {1}", _devicePort, msg);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbDacSourceSet> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Clears the stored Wi-Fi answer before asking, so a later true from
        /// ReadBoardWifiParameters comes from a $U reply parsed after this call.
        /// </summary>
        public void SendUsbWifiParamsRead()
        {
            if (IsVirtualComOpen())
            {
                try
                {
                    ResetWifiParams();
                    // Build packet TestComm read to be sent to board
                    string msgFrame = Const.MSG_BODY_TO_GET_USB_WIFI_PARAM;
                    int msgFrameLen = msgFrame.Length;
                    string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                    string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, _deviceId, msgFrameLenStr, msgFrame);
                    _sp.Write(msg);
                    logMsg = string.Format("SendUsbWifiParamsRead> Port {0} ===> Message sent on USB: {1}", _devicePort, msg);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbWifiParamsRead> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Clears the stored testing answer before asking. The reply is a $U frame whose code 5,
        /// with no code 1 before it, fills sensorPressure.
        /// </summary>
        public void SendUsbSensorPressureRead()
        {
            if (IsVirtualComOpen())
            {
                try
                {
                    ResetTestingCommands();
                    // Build packet TestComm read to be sent to board
                    string msgFrame = Const.MSG_BODY_TO_GET_USB_SENSOR_PRESSURE;
                    int msgFrameLen = msgFrame.Length;
                    string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                    string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, _deviceId, msgFrameLenStr, msgFrame);
                    _sp.Write(msg);
                    logMsg = string.Format("SendUsbSensorPressureRead> Port {0} ===> Message sent on USB: {1}", _devicePort, msg);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbSensorPressureRead> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as SendUsbSensorPressureRead; code 6 in the reply fills
        /// adcOutput.
        /// </summary>
        public void SendUsbAdcOutputRead()
        {
            if (IsVirtualComOpen())
            {
                try
                {
                    ResetTestingCommands();
                    // Build packet TestComm read to be sent to board
                    string msgFrame = Const.MSG_BODY_TO_GET_USB_ADC_OUTPUT;
                    int msgFrameLen = msgFrame.Length;
                    string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                    string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, _deviceId, msgFrameLenStr, msgFrame);
                    _sp.Write(msg);
                    logMsg = string.Format("SendUsbAdcOutputRead> Port {0} ===> Message sent on USB: {1}", _devicePort, msg);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbAdcOutputRead> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Writes the text unchanged, with no header, device id or length prefix added.
        /// </summary>
        public void SendUsbGenericMessage(string msgToSend)
        {
            if (IsVirtualComOpen())
            {
                try
                {
                    _sp.Write(msgToSend);
                    logMsg = string.Format("SendUsbGenericMessage> Port {0} ===> Message sent on USB: {1}", _devicePort, msgToSend);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbGenericMessage> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Writes a fixed constant as it is, with no device id or length inserted.
        /// </summary>
        public void SendUsbNumberingProcedure()
        {
            if (IsVirtualComOpen())
            {
                try
                {
                    // Build packet Numeration for Stand Alone board
                    string strToSend = Const.MSG_NUMBERING_PROCEDURE;
                    _sp.Write(strToSend);
                    logMsg = string.Format("SendUsbNumberingProcedure> Port {0} ===> Message sent on USB: {1}", _devicePort, strToSend);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbNumberingProcedure> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// A fixed constant, sent like the numbering message only while _sp is open.
        /// </summary>
        public void SendUsbBootmodeCommand()
        {
            if (IsVirtualComOpen())
            {
                try
                {
                    // Build packet BOOTMODE for Stand Alone board
                    string strToSend = Const.MSG_BOOTMODE_COMMAND;
                    _sp.Write(strToSend);
                    logMsg = string.Format("SendUsbBootmodeCommand> Port {0} ===> Message sent on USB: {1}", _devicePort, strToSend);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbBootmodeCommand> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Returns true once per parsed Wi-Fi answer. The flag is cleared as the values are copied,
        /// so a second call returns false and leaves the ref arguments unchanged until another
        /// answer is parsed.
        /// </summary>
        public bool ReadBoardWifiParameters(ref string ssid, ref string pwd, ref string hn, ref string hp, ref string mac, ref string msgrate)
        {
            bool result = false;
            if (_boardWifiParams.gotAnswerFromBoard)
            {
                _boardWifiParams.gotAnswerFromBoard = false;
                result = true;
                ssid = _boardWifiParams.ssid;
                pwd = _boardWifiParams.pwd;
                hn = _boardWifiParams.hostName;
                hp = _boardWifiParams.hostPort;
                mac = _boardWifiParams.macAddress;
                msgrate = _boardWifiParams.messageRate;
            }
            return result;
        }

        /// <summary>
        /// Reads the testing answer once, the same way. On false the ref arguments keep the
        /// caller's values. Only the field named in the reply is filled; the other stays empty from
        /// the reset done by the request sender.
        /// </summary>
        public bool ReadBoardTestingCommands(ref string sensorPressure, ref string adcOutput)
        {
            bool result = false;
            if (_boardTestingCommands.gotAnswerFromBoard)
            {
                _boardTestingCommands.gotAnswerFromBoard = false;
                result = true;
                sensorPressure = _boardTestingCommands.sensorPressure;
                adcOutput = _boardTestingCommands.adcOutput;
            }
            return result;
        }

        /// <summary>
        /// Splits the argument on Const.NUMBERING_DEV_TYPES_SEPARATOR and compares whole entries,
        /// with no trimming or case folding. The ALL token turns numbering on for any device.
        /// Otherwise the type must already have been learned from a CONFIG frame, and a null type
        /// gives false.
        /// </summary>
        public bool IsDevWithNumberingEnabled(string strNumberingDevTypes)
        {
            bool result = false;

            List<string> list = strNumberingDevTypes.Split(Const.NUMBERING_DEV_TYPES_SEPARATOR).ToList();
            if (list.Contains(Const.NUMBERING_DEV_TYPES_ALL)) result = true;
            else
            {
                if (_deviceType != null)
                {
                    if (list.Contains(_deviceType))
                        result = true;
                    else
                    {
                        logMsg = string.Format("IsDevWithNumberingEnabled> Port {0} ===> Numbering procedure not enabled for device type {1}", _devicePort, _deviceType);
                        WriteToLog(logMsg, LogLevel.Debug);
                    }
                }
                else
                {
                    logMsg = string.Format("IsDevWithNumberingEnabled> Port {0} ===> No device type retrieved yet", _devicePort);
                    WriteToLog(logMsg, LogLevel.Warn);
                }
            }

            return result;
        }

        /// <summary>
        /// The receive loop on the thread started by StartRouting. Each pass connects if needed,
        /// reads once with a timeout, writes any text it got to the port and sleeps 100 ms. It
        /// repeats until Terminated is set.
        /// </summary>
        private void tcpReceive()
        {
            byte[] msgNetRecv = new byte[Const.MAX_DIM_RCV_BUFF];
            int resCode = -1;

            while (!Terminated)
            {
                if (_tcpClient == null)
                {
                    // Recreated here after a zero-byte read, or a failure in sp_DataReceived, has
                    // set the field to null.
                    _tcpClient = new TcpClient();
                }
                try
                {
                    if (!_tcpClient.Connected)
                    {
                        // If the wait runs out, the connect attempt keeps running and this pass
                        // continues; the Connected check below skips the read until the connection
                        // completes.
                        _tcpClient.ConnectAsync(_dalveriaAddress, _dalveriaPort).Wait(TOUT_CONNECT_UVIX);
                    }
                }
                catch (Exception e)
                {
                    logMsg = string.Format("tcpReceive> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
                // Later steps in this pass use the local copy.
                TcpClient tcpClient = _tcpClient;   // sp_DataReceived may close and null the field meanwhile
                if ((tcpClient != null) && (tcpClient.Connected))
                {
                    try
                    {
                        // Reset on every pass so that a timed-out or failed read does not resend
                        // the bytes of an earlier read.
                        resCode = -1;
                        NetworkStream ns = tcpClient.GetStream();
                        ns.ReadTimeout = Const.MSECS_RCV_READ_TIMEOUT;
                        // Reads whatever has arrived, up to Const.MAX_DIM_RCV_BUFF bytes. One read
                        // may hold part of a message or several messages, and they are passed on
                        // just as they came.
                        resCode = ns.Read(msgNetRecv, 0, Const.MAX_DIM_RCV_BUFF);
                    }
                    catch (IOException)
                    {
                        // A read that outlasts ReadTimeout surfaces as IOException, so this case
                        // is logged at Trace level as a read timeout.
                        logMsg = string.Format("tcpReceive> Port {0} ===> socket read timeout expired", _devicePort);
                        WriteToLog(logMsg, LogLevel.Trace);
                    }
                    catch (Exception e)
                    {
                        logMsg = string.Format("tcpReceive> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                        WriteToLog(logMsg, LogLevel.Error);
                    }

                    // A read of zero bytes means the peer closed the connection.
                    if (resCode == 0)
                    {
                        tcpClient.Close();
                        // Clears the field only if it still holds the client just closed, so a
                        // client that sp_DataReceived created in the meantime is kept.
                        Interlocked.CompareExchange(ref _tcpClient, null, tcpClient);
                    }
                    else if (resCode > 0)
                    {
                        // ASCII decoding turns any byte above 127 into '?'.
                        ASCIIEncoding enc = new ASCIIEncoding();
                        string tcpRecv = enc.GetString(msgNetRecv, 0, resCode);
                        logMsg = string.Format("tcpReceive> Port {0} ===> Message received from DALVERIA: {1}", _devicePort, tcpRecv);
                        WriteToLog(logMsg, LogLevel.Debug);
                        _queueSendUsb.Enqueue(tcpRecv);
                        if (IsVirtualComOpen())
                        {
                            try
                            {
                                // A chunk that is exactly "@" is kept in the queue but not written
                                // to the port. Any other chunk is written, even one that contains
                                // "@".
                                if (tcpRecv != "@")
                                {
                                    _sp.Write(tcpRecv);
                                    logMsg = string.Format("tcpReceive> Port {0} ===> Message sent on USB: {1}", _devicePort, tcpRecv);
                                    WriteToLog(logMsg, LogLevel.Debug);
                                }
                            }
                            catch (Exception e)
                            {
                                logMsg = string.Format("tcpReceive> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                                WriteToLog(logMsg, LogLevel.Error);
                            }
                        }
                        else
                        {
                            logMsg = string.Format("tcpReceive> Port {0} ===> COM closed, unable to send msg to device", _devicePort);
                            WriteToLog(logMsg, LogLevel.Warn);
                        }
                    }
                }
                // Runs on every pass, connected or not, so reconnect attempts come at most once
                // per connect wait plus 100 ms.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Handles serial input on the library's event thread. It reads all waiting bytes, joins
        /// them to any unfinished frame left from the last read, extracts the complete frames, then
        /// queues, parses and forwards each one. An exception is logged, and the frames still left
        /// in that read are not handled.
        /// </summary>
        private void sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // BytesToRead sizes the buffer to what is waiting right now; bytes that arrive
                // after this raise another event.
                byte[] msgUsbRecv = new byte[_sp.BytesToRead];
                _sp.Read(msgUsbRecv, 0, msgUsbRecv.Length);
                // 2020-11-30: now msgs with CRC type = 1 are sent with ASCII extended page code 437
                // in order to display correctly also the extended ASCII chars
                string sUsbRecv = Encoding.GetEncoding(ASCII_EXTENDED_CODE_PAGE).GetString(msgUsbRecv, 0, msgUsbRecv.Length);

                // The MQTT side gets the raw decoded text, before masking and before it is split
                // into frames.
                PacketsRouterMqtt.GetInstance().ManageFmMessages(sUsbRecv); // add fm message sent from DCO board over rs232

                // Only the logged copy is masked; the queue and the TCP peer get the frames as
                // received.
                logMsg = string.Format("sp_DataReceived> Port {0} ===> Message received from USB: {1}", _devicePort, MaskWifiPwd(sUsbRecv));
                WriteToLog(logMsg, LogLevel.Debug);

                // Isolate single frame in message received. It can happens that more than one frame is in the single message!
                const string UVIX_FRAME_PATTERN = @"\$(?<Cmd>[A-EG-Z])(?<Content>[^#]+)#";
                // A frame is '$', one letter from A to E or G to Z, at least one character other
                // than '#', then '#'. A frame whose letter is F does not match, so it is not
                // queued or forwarded.
                Regex regUvixFrame = new Regex(UVIX_FRAME_PATTERN);
                string sUsbFrames = _usbRecvTail + sUsbRecv;
                MatchCollection mc = regUvixFrame.Matches(sUsbFrames);
                // The tail is the text from the last '$' when no '#' follows it. Example: reads
                // "$O12#$V0" then "34#" leave the tail "$V0", and the second pass matches
                // "$V034#". If a '#' follows the last '$', or there is no '$' at all, the tail is
                // empty, and any text outside a matched frame is dropped.
                int tailStart = sUsbFrames.LastIndexOf('$');
                _usbRecvTail = ((tailStart >= 0) && (sUsbFrames.IndexOf('#', tailStart) < 0)) ? sUsbFrames.Substring(tailStart) : "";
                // Also reached while a frame has only been half received, since the part that is
                // still open does not match.
                if ((mc == null) || (mc.Count == 0))
                {
                    // it doesn't consider that sUsbRecv can contain an "F" msg
                    logMsg = string.Format("sp_DataReceived> Port {0} ===> Message received from USB is FAST MODE (or not uvix)", _devicePort);
                    WriteToLog(logMsg, LogLevel.Warn);
                }
                foreach (Match m in mc)
                {
                    string uvixFrame = m.Groups[0].Value; // frame terminator kept in regExpression
                    _queueRecvUsb.Enqueue(uvixFrame); // add frame b4 filtering (frames to be sent over TCP may be skipped)
                    // Parsing also sets the device id, type, firmware version and the Wi-Fi or
                    // testing answer as side effects, so it runs for every frame, not only the
                    // forwarded ones.
                    BoardMsgType boardMsgType = ParseBoardMsg(uvixFrame);
                    // do some treatment based on the type of message received
                    switch (boardMsgType)
                    { 
                        case BoardMsgType.CONFIG:
                        case BoardMsgType.PROC_VAR:
                        case BoardMsgType.STATUS_OP:
                        case BoardMsgType.COMMAND_ECHO:
                        case BoardMsgType.SET_PARAMETERS_ECHO:
                            // these messages have to be sent to DALVERIA over TCP
                            _recvUSBTimestamp = GetCurrentTimestamp();
                            if (_tcpClient == null)
                            {
                                // The client is created here as well as in tcpReceive, so
                                // whichever thread finds the field null first creates the client
                                // that the other one then uses.
                                _tcpClient = new TcpClient();
                            }
                            try
                            {
                                if (!_tcpClient.Connected)
                                {
                                    
                                    _tcpClient.ConnectAsync(_dalveriaAddress, _dalveriaPort).Wait(TOUT_CONNECT_UVIX); // wait for max .. ms
                                }
                            }
                            catch (Exception e1)
                            {
                                logMsg = string.Format("sp_DataReceived> Port {0} ===> EXCEPTION TCP connection (attempt 1):{1}", _devicePort, e1);
                                WriteToLog(logMsg, LogLevel.Error);
                                // After a failed connect the client is closed and dropped, with
                                // 500 ms pauses before and after. The handler therefore holds the
                                // next frame back for about a second plus the connect wait.
                                Thread.Sleep(500);
                                try
                                {
                                    _tcpClient.Close();
                                    _tcpClient = null;
                                    Thread.Sleep(500);
                                }
                                catch (Exception e2)
                                {
                                    logMsg = string.Format("sp_DataReceived> Port {0} ===> EXCEPTION TCP connection (attempt 2):{1}", _devicePort, e2);
                                    WriteToLog(logMsg, LogLevel.Error);
                                }
                            }

                            // A frame is sent only when the connection came up within the wait.
                            // Otherwise it is logged and not sent, though its copy stays in
                            // _queueRecvUsb.
                            if ((_tcpClient != null) && (_tcpClient.Connected))
                            {
                                try
                                {
                                    NetworkStream nStream = _tcpClient.GetStream();
                                    // The frame was decoded with code page 437. Encoding it again
                                    // as ASCII turns any character above 127 into '?', so such
                                    // bytes do not reach the TCP peer as they arrived.
                                    byte[] msgTcpSend = System.Text.Encoding.ASCII.GetBytes(uvixFrame);
                                    nStream.Write(msgTcpSend, 0, msgTcpSend.Length);
                                    logMsg = string.Format("sp_DataReceived> Port {0} ===> Message sent to DALVERIA: {1}", _devicePort, uvixFrame);
                                    WriteToLog(logMsg, LogLevel.Debug);
                                }
                                catch (Exception e3)
                                {
                                    // A failed write drops the client; the next forwarded frame or
                                    // the next tcpReceive pass creates a new one.
                                    _tcpClient.Close();
                                    _tcpClient = null;
                                    logMsg = string.Format("sp_DataReceived> Port {0} ===> EXCEPTION:{1}", _devicePort, e3);
                                    WriteToLog(logMsg, LogLevel.Error);
                                }
                            }
                            else
                            {
                                logMsg = string.Format("sp_DataReceived> Port {0} ===> TCP connection down, unable to send msg to DALVERIA", _devicePort);
                                WriteToLog(logMsg, LogLevel.Warn);
                            }
                            break;
                        // Parsing has already stored these answers; callers fetch them with
                        // ReadBoardWifiParameters or ReadBoardTestingCommands.
                        case BoardMsgType.WIFI_NETW_PARAMS:
                            logMsg = string.Format("sp_DataReceived> Port {0} ===> WIFI_NETW_PARAMS message: not to send to DALVERIA", _devicePort);
                            WriteToLog(logMsg, LogLevel.Debug);
                            break;
                        case BoardMsgType.TESTING_COMMAND_RESP:
                            logMsg = string.Format("sp_DataReceived> Port {0} ===> TESTING_COMMAND_RESP message: not to send to DALVERIA", _devicePort);
                            WriteToLog(logMsg, LogLevel.Debug);
                            break;
                        case BoardMsgType.ERROR:
                            logMsg = string.Format("sp_DataReceived> Port {0} ===> Not recognised message: not to send to DALVERIA", _devicePort);
                            WriteToLog(logMsg, LogLevel.Warn);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg = string.Format("sp_DataReceived> Port {0} ===> EXCEPTION:{1}", _devicePort, ex);
                WriteToLog(logMsg, LogLevel.Error);
            }
        }

        /// <summary>
        /// Classifies one frame by its second character and, for some types, stores values found in
        /// it. Frames come from the regex in sp_DataReceived, so each has at least three characters
        /// and starts with '$'. Letters not handled below give ERROR, and the id step that follows
        /// then does nothing.
        /// </summary>
        private BoardMsgType ParseBoardMsg(string msg)
        {
            BoardMsgType result = BoardMsgType.ERROR;

            char[] msgStartSign = msg.Substring(0, 2).ToCharArray();
            if (msgStartSign[0] == '$')
            {
                char cmdName = msgStartSign[1];
                switch (cmdName)
                {
                    case 'V':
                        result = BoardMsgType.PROC_VAR;
                        // The firmware version is read only while it is unknown, so later PROC_VAR
                        // frames skip this parsing until Init clears it.
                        if (string.IsNullOrEmpty(_deviceFwVersion))
                        {
                            // Parse available info out of earch arguments ;; separated
                            string[] parsedUvix = msg.Split(Const.MSG_HEADER_BODY_SEPARATOR);
                            string strArgArrayProcV = string.Empty;
                            foreach (string uArg in parsedUvix)
                            {
                                // The part whose first three characters are "000" holds the
                                // variable list; the first such part is used.
                                if (uArg.Substring(0, 3) == "000")
                                {
                                    strArgArrayProcV = uArg;
                                    break;
                                }
                            }

                            if (!string.IsNullOrEmpty(strArgArrayProcV))
                            {
                                string[] parsedArrayProcV = strArgArrayProcV.Split(';');
                                foreach (string arg in parsedArrayProcV)
                                {
                                    // a pair variableDictionary code + variable value
                                    string[] parsedArg = arg.Split('=');
                                    try
                                    {
                                        // Example: the part "000;1=2.3;4=7" splits into "000",
                                        // "1=2.3" and "4=7". "000" converts to code 0 and is
                                        // passed over, and "1=2.3" sets the version to "2.3" and
                                        // ends the search. An item that is not a number, or has no
                                        // '=', throws; it is logged and the loop goes on.
                                        int code = Convert.ToInt32(parsedArg[0]);
                                        if (code == 1)
                                        {
                                            _deviceFwVersion = parsedArg[1];
                                            break;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        logMsg = string.Format("ParseBoardMsg> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                                        WriteToLog(logMsg, LogLevel.Error);
                                    }
                                }
                            }
                        }

                        break;
                    case 'O':
                        result = BoardMsgType.STATUS_OP;
                        break;
                    case 'C':
                        result = BoardMsgType.CONFIG;
                        // The device type is the first Const.MSG_LEN_DEVICE_TYPE characters of the
                        // text after the first separator. Every CONFIG frame that is long enough
                        // overwrites it.
                        string[] msgArgs = msg.Split(Const.MSG_HEADER_BODY_SEPARATOR);
                        if ((msgArgs.Length > 1) && (msgArgs[1].Length >= Const.MSG_LEN_DEVICE_TYPE))
                            _deviceType = msgArgs[1].Substring(0, Const.MSG_LEN_DEVICE_TYPE);
                        break;
                    case 'A':
                        result = BoardMsgType.COMMAND_ECHO;
                        break;
                    case 'E':
                        result = BoardMsgType.SET_PARAMETERS_ECHO;
                        break;
                    case 'U':
                        result = BoardMsgType.TESTING_COMMAND_RESP;
                        string[] parsedMsg = msg.Split(Const.MSG_HEADER_BODY_SEPARATOR);
                        // take first part of uvix frame with tag 0
                        string strArgArray = string.Empty;
                        // As in the 'V' case, only the first part that starts with "000" is read.
                        foreach (string arg in parsedMsg)
                        {
                            if (arg.Substring(0, 3) == "000")
                            {
                                strArgArray = arg;
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(strArgArray))
                        {
                            string[] parsedArray = strArgArray.Split(';');

                            foreach (string arg in parsedArray)
                            {
                                // a pair variableDictionary code + variable value
                                string[] parsedArg = arg.Split('=');
                                try
                                {
                                    // Casting an int to an enum does not check the value, and the
                                    // switch has no default, so unknown codes are skipped without
                                    // a log entry.
                                    TestCommVar code = (TestCommVar)Convert.ToInt32(parsedArg[0]);
                                    switch (code)
                                    {
                                        // Code 1 is what turns the result into WIFI_NETW_PARAMS
                                        // and raises the Wi-Fi flag. A $U frame without it stays
                                        // TESTING_COMMAND_RESP, and sp_DataReceived does not
                                        // forward it.
                                        case TestCommVar.TCV_WIFI_SSID:
                                            result = BoardMsgType.WIFI_NETW_PARAMS;
                                            _boardWifiParams.ssid = parsedArg[1];
                                            _boardWifiParams.gotAnswerFromBoard = true;
                                            break;
                                        case TestCommVar.TCV_WIFI_PWD:
                                            _boardWifiParams.pwd = parsedArg[1];
                                            break;
                                        // codes 5 and 6: MAC address and message rate in a Wi-Fi answer (it has the SSID first),
                                        // else sensor pressure and ADC output
                                        case TestCommVar.TCV_WIFI_MAC_ADDRESS:
                                            // result changes only at code 1, so the order of items
                                            // decides the meaning. "1=a;5=b" stores b as the MAC
                                            // address; "5=b;1=a" stores b as sensor pressure and
                                            // still marks the frame as Wi-Fi.
                                            if (result == BoardMsgType.WIFI_NETW_PARAMS)
                                                _boardWifiParams.macAddress = parsedArg[1].Replace("#", String.Empty);
                                            else
                                            {
                                                // The frame's closing '#' ends up inside the last
                                                // value, hence the Replace; values earlier in the
                                                // list do not contain it.
                                                _boardTestingCommands.sensorPressure = parsedArg[1].Replace("#", String.Empty);
                                                _boardTestingCommands.gotAnswerFromBoard = true;
                                            }
                                            break;
                                        case TestCommVar.TCV_WIFI_MESSAGE_RATE:
                                            if (result == BoardMsgType.WIFI_NETW_PARAMS)
                                                _boardWifiParams.messageRate = parsedArg[1].Replace("#", String.Empty);
                                            else
                                            {
                                                _boardTestingCommands.adcOutput = parsedArg[1].Replace("#", String.Empty);
                                                _boardTestingCommands.gotAnswerFromBoard = true;
                                            }
                                            break;
                                        case TestCommVar.TCV_WIFI_HOST_NAME:
                                            _boardWifiParams.hostName = parsedArg[1].Replace("#", "");
                                            break;
                                        case TestCommVar.TCV_WIFI_HOST_PORT:
                                            _boardWifiParams.hostPort = parsedArg[1].Replace("#", "");
                                            break;
                                    }
                                }
                                catch (Exception e)
                                {
                                    logMsg = string.Format("ParseBoardMsg> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                                    WriteToLog(logMsg, LogLevel.Error);
                                }
                            }
                        }
                        break;
                } // switch(cmdName)

                // any valid UVIX msg should have length greater th .. chars
                if (msg.Length >= Const.MSG_LEN_HEADER)
                {
                    switch (result)
                    {
                        case BoardMsgType.CONFIG:
                        case BoardMsgType.STATUS_OP:
                        case BoardMsgType.PROC_VAR:
                            // Virtual device Id; it's set only in these messages
                            if (string.IsNullOrEmpty(_deviceId))
                            {
                                // Takes MSG_LEN_DEV_ID characters after the first
                                // MSG_LEN_PRE_DEV_ID_PART characters, and only once. From then on
                                // the commands that use _deviceId are addressed with it instead of
                                // an empty id.
                                _deviceId = msg.Substring(Const.MSG_LEN_PRE_DEV_ID_PART, Const.MSG_LEN_DEV_ID);
                            }
                            if (string.IsNullOrEmpty(_boardId))
                            {
                                // The board id is the first Const.MSG_LEN_BOARD_ID characters of
                                // the device id, and it is also set only once.
                                _boardId = _deviceId.Substring(0, Const.MSG_LEN_BOARD_ID);
                            }
                            break;
                    }
                }
            }

            return result;
        }

        // the Wi-Fi password of a board's answer (variable 2 of a $U frame) is written to the log as ****, as in SendUsbWifiParamsSet
        internal static string MaskWifiPwd(string usbMsg)
        {
            // Keeps everything up to and including the ";2=" of a $U frame, and replaces the value
            // after it, up to the next ';' or '#', with ****. Example: "$U1|000;1=net;2=abc;3=h#"
            // becomes "$U1|000;1=net;2=****;3=h#". Text with no $U frame comes back unchanged.
            return Regex.Replace(usbMsg, @"(\$U[^#]*;2=)[^;#]*", "$1****");
        }

        private long GetCurrentTimestamp()
        {
            // Whole seconds since the Unix epoch in UTC; the cast to long drops the fraction, so
            // 90.7 becomes 90.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }


        /// <summary>
        /// Calls the logger method that matches the level; a level not listed writes nothing.
        /// </summary>
        protected void WriteToLog(string strMsg, LogLevel level)
        {
            if (m_log != null)
            {
                switch (level)
                {
                    case LogLevel.Fatal:
                        m_log.Fatal(strMsg);
                        break;
                    case LogLevel.Error:
                        m_log.Error(strMsg);
                        break;
                    case LogLevel.Warn:
                        m_log.Warn(strMsg);
                        break;
                    case LogLevel.Info:
                        m_log.Info(strMsg);
                        break;
                    case LogLevel.Debug:
                        m_log.Debug(strMsg);
                        break;
                    case LogLevel.Trace:
                        m_log.Trace(strMsg);
                        break;
                }
            }
        }

        #region UPGRADE FW
        /// <summary>
        /// Does the same check as IsVirtualComOpen, but for the upgrade stream.
        /// </summary>
        public bool IsVirtualComFwUpgradeOpen()
        {
            bool result = false;
            try
            {
                if (_spFwUp != null)
                    result = _spFwUp.IsOpen;
            }
            catch (Exception e)
            {
                logMsg = string.Format("IsVirtualComOpen> Port {0} ===> Exception message:{1}", _devicePort, e.Message);
                WriteToLog(logMsg, LogLevel.Warn);
            }
            return result;
        }

        /// <summary>
        /// Replaces any earlier upgrade stream with a new one on the same port name, sets its read
        /// timeout, makes its write buffer ten times larger before opening, and sends the USB-on
        /// frame with an explicit Flush. The routing stream _sp is not touched here.
        /// </summary>
        public void StartUsbFwUpgrade()
        {
            try
            {

                _spFwUp?.Dispose();
                _spFwUp = new SerialPortStream(_devicePort);
                // This timeout limits every Read in the upgrade exchange. Whether a timed-out read
                // returns zero bytes or throws, the loops below end with false.
                _spFwUp.ReadTimeout = DrviConstants.CMD_WAIT_RESP_TIMEOUT;
                var bufferSize = _spFwUp.WriteBufferSize;
                // Ten times the default size, set before OpenDirect; the local copy of the old
                // size is not used again.
                _spFwUp.WriteBufferSize *= 10;
                _spFwUp.OpenDirect();
                Thread.Sleep(100);
                if (this._spFwUp.IsOpen)
                {
                    string msgFrame = Const.MSG_BODY_USB_ON;
                    int msgFrameLen = msgFrame.Length;
                    string msgFrameLenStr = msgFrameLen.ToString().PadLeft(Const.MSG_LEN_BODY_LENGTH, '0');
                    string msg = string.Format(Const.MSG_BASE_CMD_TO_SEND, Const.MSG_DEFAULT_DEVICE_ID, msgFrameLenStr, msgFrame);
                    logMsg = string.Format("StartUsbFwUpgrade> Port {0} ===> COM opened", _devicePort);
                    WriteToLog(logMsg, LogLevel.Info);
                    this._spFwUp.Write(msg);
                    // Flush pushes the buffered bytes out before the method goes on.
                    _spFwUp.Flush();
                    logMsg = string.Format("StartUsbFwUpgrade> Port {0} ===> Message sent on USB: {1}", _devicePort, msg);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                else
                {
                    logMsg = string.Format("StartUsbFwUpgrade> Port {0} ===> Unable to open COM", _devicePort);
                    WriteToLog(logMsg, LogLevel.Error);
                }

            }
            catch (Exception e)
            {
                logMsg = string.Format("StartUsbFwUpgrade> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                WriteToLog(logMsg, LogLevel.Error);
            }
        }

        /// <summary>
        /// Closes and disposes the upgrade stream when it is open, or only disposes it otherwise.
        /// The field keeps pointing to the disposed object until StartUsbFwUpgrade replaces it.
        /// </summary>
        public void StopUsbFwUpgrade()
        {
            try
            {
                if ((_spFwUp != null) && (IsVirtualComFwUpgradeOpen()))
                {
                    try
                    {
                        _spFwUp.Close();
                        _spFwUp.Dispose();
                        logMsg = string.Format("StopUsbFwUpgrade> Port {0} ===> COM closed", _devicePort);
                        WriteToLog(logMsg, LogLevel.Info);
                    }
                    catch (IOException ex2)
                    {
                        logMsg = string.Format("StopUsbFwUpgrade> Port {0} ===> IOEXCEPTION:{1}", _devicePort, ex2);
                        WriteToLog(logMsg, LogLevel.Error);
                    }
                }
                else
                    _spFwUp?.Dispose();

            }
            catch (Exception e)
            {
                logMsg = string.Format("StopRouting> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                WriteToLog(logMsg, LogLevel.Error);
            }
        }

        /// <summary>
        /// Writes a command, then reads until one read contains resp. The expected text must arrive
        /// within a single read, because each read replaces strMsg. A zero-byte read ends at once
        /// with false, and the loop gives up after eleven reads that do not match. Exceptions give
        /// false.
        /// </summary>
        private bool SendReceiveSimpleCmd(string cmd, string resp)
        {
            bool retVal = false;
            try
            {
                _spFwUp.Write(cmd);
                _spFwUp.Flush();
                logMsg = string.Format("SendReceiveSimpleCmd> Port {0} ===> Sent:{1}", _devicePort, cmd);
                WriteToLog(logMsg, LogLevel.Info);

                bool done = false;
                byte[] readMessage = new byte[1024];
                string strMsg = string.Empty;
                int iLoop = 0;
                while (!done)
                {
                    int bytesRead = _spFwUp.Read(readMessage, 0, readMessage.Length);
                    if (bytesRead > 0)
                    {
                        strMsg = Encoding.ASCII.GetString(readMessage, 0, bytesRead);
                        logMsg = string.Format("SendReceiveSimpleCmd> Port {0} ===> Received:{1}", _devicePort, strMsg);
                        WriteToLog(logMsg, LogLevel.Info);
                        if (strMsg.Contains(resp))
                        {
                            done = true;
                            retVal = true;
                            WriteToLog($"SendReceiveSimpleCmd> Device answered correctly. Command accepted.", LogLevel.Info);
                        }
                        else
                        {
                            iLoop++;
                        }
                    }
                    else
                    {
                        WriteToLog($"SendReceiveSimpleCmd> Problem with device connection or timeout", LogLevel.Error);
                        break;
                    }

                    if(iLoop > 10)
                    {
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                logMsg = string.Format("SendReceiveSimpleCmd> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                WriteToLog(logMsg, LogLevel.Error);
            }

            return retVal;
        }

        /// <summary>
        /// A fixed unlock command and the prefix its reply must contain. This is the first step of
        /// WaitForDriveReadyAsync.
        /// </summary>
        private bool SendReceiveUnlockTestCmd()
        {
            string USB_CMD_TEST_UNLOCK = "$TULANT!22#";
            string CMD_RESP = "$TUL;";

            return SendReceiveSimpleCmd(USB_CMD_TEST_UNLOCK, CMD_RESP);
        }

        /// <summary>
        /// Public, unlike the other two steps, so it can also be sent on its own; success needs
        /// "$TDM;1#" to arrive within one read.
        /// </summary>
        public bool SendReceiveSetManualModeCmd()
        {
            string USB_CMD_TEST_SET_MANUAL = "$TDM1#";
            string CMD_RESP = "$TDM;1#";

            return SendReceiveSimpleCmd(USB_CMD_TEST_SET_MANUAL, CMD_RESP);
        }

        /// <summary>
        /// Works in two phases. First "$TDS1#" is sent and replies are read until one contains
        /// "$TDS;0". Then "$TDS#" is sent and answered repeatedly until a reply contains "$TDS;1",
        /// which returns true. A single retries counter serves both phases and is never reset.
        /// </summary>
        private bool SendReceiveDeviceReady()
        {
            bool retVal = false;
            string USB_CMD_STOP_DRIVE = "$TDS1#";
            string USB_CMD_POLL_STOP_DRIVE = "$TDS#";
            string CMD_RESP_STOP_DRIVE_IN_PROGRESS = "$TDS;0";
            string CMD_RESP_STOP_DRIVE_READY = "$TDS;1";

            try
            {
                byte[] readMessage = new byte[512];
                int bytesRead = 0;
                ASCIIEncoding enc = new ASCIIEncoding();
                string strMsg = string.Empty;


                /* SEND STOP DRIVE CMD */
                // "$TDS1#"
                _spFwUp.Write(USB_CMD_STOP_DRIVE);
                _spFwUp.Flush();
                logMsg = string.Format("SendReceiveDeviceReady> Port {0} ===> Sent:{1}", _devicePort, USB_CMD_STOP_DRIVE);
                WriteToLog(logMsg, LogLevel.Info);

                bool done = false;
                UInt16 retries = 0;
                while (!done)
                {
                    bytesRead = _spFwUp.Read(readMessage, 0, readMessage.Length);
                    if (bytesRead > 0)
                    {
                        strMsg = Encoding.ASCII.GetString(readMessage, 0, bytesRead);
                        logMsg = string.Format("SendReceiveDeviceReady> Port {0} ===> Received:{1}", _devicePort, strMsg);
                        WriteToLog(logMsg, LogLevel.Info);
                        if (strMsg.Contains(CMD_RESP_STOP_DRIVE_IN_PROGRESS))
                        {
                            done = true;
                            WriteToLog($"SendReceiveDeviceReady> Device answered correctly. Command accepted.", LogLevel.Info);
                        }
                        else
                        {
                            retries++;
                        }
                    }
                    else
                    {
                        WriteToLog($"SendReceiveDeviceReady> Problem with device connection or timeout", LogLevel.Error);
                        break;
                    }

                    // After more than ten reads that do not match, the first phase ends with done
                    // still false, so the polling phase is skipped and false is returned.
                    if (retries > 10)
                    {
                        break;
                    }
                }

                if (done)
                {
                    done = false;
                    bool retryCycle = false;
                    while (!done)
                    {
                        // After a reply that says neither ready nor in progress, the next pass
                        // only reads again and sends no new poll.
                        if (!retryCycle)
                        {
                            // polling
                            //USB_CMD_POLL_STOP_DRIVE = "$TDS#"
                            _spFwUp.Write(USB_CMD_POLL_STOP_DRIVE);
                            _spFwUp.Flush();
                            logMsg = string.Format("SendReceiveDeviceReady> Port {0} ===> Sent:{1}", _devicePort, USB_CMD_POLL_STOP_DRIVE);
                            WriteToLog(logMsg, LogLevel.Info);
                        }

                        bytesRead = _spFwUp.Read(readMessage, 0, readMessage.Length);
                        if (bytesRead > 0)
                        {
                            strMsg = enc.GetString(readMessage, 0, bytesRead);
                            logMsg = string.Format("SendReceiveDeviceReady> Port {0} ===> Received:{1}", _devicePort, strMsg);
                            WriteToLog(logMsg, LogLevel.Info);
                            if (strMsg.Contains(CMD_RESP_STOP_DRIVE_READY))
                            {
                                done = true;
                                retVal = true;
                                WriteToLog($"SendReceiveDeviceReady> Device drive stopped! Fw update can start ..", LogLevel.Info);
                            }
                            else
                            {
                                // they are tusat commands so a repeated command is discarded, while a polling is repeated
                                if (strMsg.Contains(CMD_RESP_STOP_DRIVE_IN_PROGRESS))
                                {
                                    retryCycle = false;
                                    WriteToLog($"SendReceiveDeviceReady> Device drive stopping ..", LogLevel.Info);
                                }
                                else
                                {
                                    retryCycle = true;
                                }
                                // Example: with 2 failed reads carried over from the first phase,
                                // the second phase allows 9 more replies that are not "ready"
                                // before "End of retries".
                                retries++;
                                if (retries > 10)
                                {
                                    WriteToLog($"SendReceiveDeviceReady> End of retries", LogLevel.Error);
                                    break;
                                }
                                else
                                {
                                    if (!retryCycle)
                                    {
                                        // Pauses 500 ms only before the poll is sent again; a
                                        // plain re-read follows with no delay.
                                        Thread.Sleep(500);
                                    }
                                }
                            }
                        }
                        else
                        {
                            WriteToLog($"SendReceiveDeviceReady> Problem with device connection or timeout", LogLevel.Error);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                retVal = false;
                logMsg = string.Format("SendReceiveDeviceReady> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                WriteToLog(logMsg, LogLevel.Error);
            }

            return retVal;
        }

        /// <summary>
        /// Runs unlock, manual mode and drive stop in that order, each on a thread-pool task and
        /// each only if the previous step returned true. The awaits keep the steps in sequence, and
        /// retVal, captured by the lambdas, holds the last step's result. If StartUsbFwUpgrade
        /// never opened _spFwUp, the first step catches the exception and returns false, and the
        /// others are skipped.
        /// </summary>
        public async Task<bool> WaitForDriveReadyAsync()
        {
            bool retVal = false;
            await Task.Factory.StartNew(() =>
            {
                retVal = SendReceiveUnlockTestCmd();
            });
            if (retVal)
            {
                await Task.Factory.StartNew(() =>
                {
                    retVal = SendReceiveSetManualModeCmd();
                });
            }
            if (retVal)
            {
                await Task.Factory.StartNew(() =>
                {
                    retVal = SendReceiveDeviceReady();
                });
            }
            return retVal;
        }

        /// <summary>
        /// Accepts a reply only when more than two bytes arrived, the first two are "$X", and
        /// UpgradeFwPacketsBuilder.ParseFwChunkResponse reports FW_UPGRADE_RES_OK for the expected
        /// message type. Each rejection is logged with its reason.
        /// </summary>
        private bool ParseFwChunkResponse(int bytesRead, byte[] readMessage, byte msgType)
        {
            bool retVal = false;

            if (bytesRead > 2)
            {
                if ((readMessage[0] == Encoding.ASCII.GetBytes("$")[0])
                    && (readMessage[1] == Encoding.ASCII.GetBytes("X")[0]))
                {
                    string absErrorMessage = string.Empty;
                    UpgradeFwPacketsBuilder upgradeFwPacketsBuilder = new UpgradeFwPacketsBuilder();
                    if (upgradeFwPacketsBuilder.ParseFwChunkResponse(bytesRead, readMessage, msgType, ref absErrorMessage) == UpgradeFwPacketsBuilder.FW_UPGRADE_RESULT.FW_UPGRADE_RES_OK)
                    {
                        retVal = true;
                        WriteToLog($"CHUNK ANSWER OK! Msg Type={(UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE)msgType}", LogLevel.Info);
                    }
                    else
                    {
                        WriteToLog($"CHUNK ANSWER ERROR! Msg Type={(UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE)msgType}, Msg Error={absErrorMessage}", LogLevel.Error);
                    }
                }
                else
                {
                    WriteToLog($"CHUNK ANSWER WRONG HEADER", LogLevel.Error);
                }
            }
            else
            {
                WriteToLog($"CHUNK ANSWER TOO SHORT", LogLevel.Error);
            }

            return retVal;
        }

        /// <summary>
        /// Puts "$X" in front of the chunk, writes and flushes it, then reads the reply; a 100-byte
        /// chunk goes out as 102 bytes. The message type is the chunk's third byte and is read
        /// before the try, so a chunk shorter than three bytes throws to the caller.
        /// </summary>
        public bool SendReceiveFwChunk(byte[] chunk, int remainingChunks)
        {
            bool retVal = false;

            byte msgType = chunk[2];
            // $X  + chunk
            UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE uFwMsgType = (UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE)msgType;
            try
            {
                byte[] readMessage = new byte[1024];
                int bytesRead = 0;
                bool recvDone = false;

                UInt16 recvRetries = 0;
                // add CMD $X    
                byte[] pkt = new byte[chunk.Length + 2];
                pkt[0] = Encoding.ASCII.GetBytes("$")[0];
                pkt[1] = Encoding.ASCII.GetBytes("X")[0];
                Array.Copy(chunk, 0, pkt, 2, chunk.Length);
                _spFwUp.Write(pkt, 0, pkt.Length);
                _spFwUp.Flush();
                logMsg = string.Format($"SendReceiveDeviceReady> Port {_devicePort} ===> Sent CHUNK of type {uFwMsgType}, packet length={pkt.Length}, remaining chunks={remainingChunks}", _devicePort);
                WriteToLog(logMsg, LogLevel.Info);

                while (!recvDone)
                {
                    bytesRead = _spFwUp.Read(readMessage, 0, 1024);

                    // Each read is judged on its own, so a reply split across two reads fails this
                    // check.
                    retVal = ParseFwChunkResponse(bytesRead, readMessage, msgType);

                    // update fw special case: answer has to arrive to msgtype start update. Then successive commands do not have to be check
                    if (uFwMsgType == UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_START_TRANSFER)
                    {
                        // For UF_START_TRANSFER, a rejected reply leads to another read without
                        // resending the chunk, up to six reads in all, and the verdict on the last
                        // read is returned. For other types the verdict on the first read is
                        // returned.
                        recvDone = retVal;
                        if (!recvDone)
                        {
                            recvRetries++;
                            if (recvRetries > 5)
                            {
                                recvDone = true;
                            }
                        }
                    }
                    else
                    {
                        recvDone = true;
                    }
                }
            }
            catch (Exception e)
            {
                retVal = false;
                logMsg = string.Format("SendReceiveFwChunk> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                WriteToLog(logMsg, LogLevel.Error);
            }
            return retVal;
        }

        /// <summary>
        /// Writes the fixed reboot command on the upgrade stream only, so StartUsbFwUpgrade must
        /// run first; nothing is sent while that stream is closed.
        /// </summary>
        public void SendDeviceReboot()
        {
            if (IsVirtualComFwUpgradeOpen())
            {
                try
                {
                    // $I001|000;REB;001#
                    string strToSend = Const.MSG_RESTART_DEVICE_COMMAND;
                    _spFwUp.Write(strToSend);
                    _spFwUp.Flush();
                    logMsg = string.Format("SendDeviceReboot> Port {0} ===> Message sent on USB: {1}", _devicePort, strToSend);
                    WriteToLog(logMsg, LogLevel.Debug);
                }
                catch (Exception e)
                {
                    logMsg = string.Format("SendUsbBootmodeCommand> Port {0} ===> EXCEPTION:{1}", _devicePort, e);
                    WriteToLog(logMsg, LogLevel.Error);
                }
            }
        }
        #endregion
    }
}
