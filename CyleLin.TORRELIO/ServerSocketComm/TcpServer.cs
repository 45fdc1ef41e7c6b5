/*
 * Accepts device TCP connections on a background thread and gives each one a ClientConnection and
 * its own receiving thread; connections are kept in _connections under _connectionsLock, keyed by
 * remote endpoint. The receiving thread reassembles "$...#" frames split across reads and writes
 * what it parses into the TcpDevice shown in ObsListOfTcpClient: device id, firmware version,
 * command answers, and bootloader activation changes, which are also raised as
 * NotifyUIBootloaderRequestActivation. For a firmware upgrade, StartFwUpgrade makes the receiving
 * thread stop reading and sets a read timeout; the synchronous SendReceive methods then write
 * commands and read answers on the caller's thread until StopFwUpgrade hands the stream back.
 * ReadLock serialises that switch against reads and against the liveness poll, while list and
 * status changes go through RunOnUiThread.
 */
using CyleLin;
using CyleLin.Drvi;
using FenriRio.Core.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UpgradeFwManager;

namespace ServerSocketComm
{
    public delegate void UiBootCmdEventHandler(object sender, UiBootCmdEventArgs e);

    /// <summary>
    /// TCP server for the devices (test program address): lists the connected devices, reads their frames
    /// (device id, firmware version, bootloader activation request, command answers), sends them ASCII packets and,
    /// for the firmware upgrade, runs the same command/response exchanges PacketsRouter runs over the USB virtual COM.
    /// The list and the UI notifications are updated on the thread that created the server (the UI thread).
    /// </summary>
    public partial class TcpServer : IDisposable
    {
        private const string LOGGER = "TcpServerLogger";
        private const string LOCAL_ETHERNET_IP_ALL_INTF = "0.0.0.0";

        // a DALVERIA frame: $ + type + content + #
        private const string UVIX_FRAME_PATTERN = @"\$(?<Cmd>[A-EG-Z])(?<Content>[^#]+)#";
        /// <summary>
        /// Prefix of the argument block that belongs to the board in a variables frame.
        /// </summary>
        private const string MSG_SLAVE_ID_BOARD = "000";
        private const char MSG_ARGS_SEPARATOR = ';';
        private const char MSG_VAR_VALUE_SEPARATOR = '=';
        private const int MSG_VAR_ID_FW_VERSION = 1;
        private const string BOOT_LOADER_ACTIVATION_REQUESTED = "1";
        private const string TIME_OF_ANSWER_FORMAT = "HH:mm:ss";

        private const string FW_CHUNK_CMD = "$X";
        /// <summary>
        /// Each answer is taken from a single read of at most this many bytes.
        /// </summary>
        private const int MAX_DIM_FW_RCV_BUFF = 1024;
        /// <summary>
        /// The loops check retries &gt; 10, so they give up on the 11th unexpected answer.
        /// </summary>
        private const int MAX_RECV_RETRIES = 10;
        /// <summary>
        /// Because the check is recvRetries &gt; 5, a start transfer packet gets at most 6 reads of
        /// its answer.
        /// </summary>
        private const int MAX_FW_START_RECV_RETRIES = 5;
        /// <summary>
        /// Pause before repeating a drive status request.
        /// </summary>
        private const int MSECS_WAIT_DRIVE_STOPPING = 500;

        private NLogLogger _log = new NLogLogger(LOGGER);

        private int _port;
        private IPAddress _localAddress;
        /// <summary>
        /// Null when the constructor runs on a thread without a context; RunOnUiThread then runs
        /// the actions inline under _uiLock.
        /// </summary>
        private SynchronizationContext _uiContext;
        private readonly object _uiLock = new object();
        private TcpListener _listener;
        private Thread _acceptThread;
        /// <summary>
        /// Volatile because Dispose sets it on one thread while the accept loop and the receiving
        /// loops read it on others.
        /// </summary>
        private volatile bool _terminated;

        /// <summary>
        /// AddClient overwrites an entry with the same endpoint; RemoveClient checks identity, so
        /// closing the old connection does not drop the new one.
        /// </summary>
        private readonly Dictionary<IPEndPoint, ClientConnection> _connections = new Dictionary<IPEndPoint, ClientConnection>();
        private readonly object _connectionsLock = new object();

        /// <summary>
        /// Created for each accepted socket and shared between its receiving thread and the
        /// firmware upgrade methods called from other threads.
        /// </summary>
        private class ClientConnection
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public TcpDevice Device;
            // while true the receiving thread leaves the incoming data to the firmware upgrade exchanges
            public volatile bool FwUpgradeRunning;
            /// <summary>
            /// Taken around every read by the receiving thread, around each switch of
            /// FwUpgradeRunning and ReadTimeout, and around the poll in IsConnected.
            /// </summary>
            public readonly object ReadLock = new object();
        }

        public ObservableCollection<TcpDevice> ObsListOfTcpClient { get; private set; }

        public event UiBootCmdEventHandler NotifyUIBootloaderRequestActivation;

        // server status shown by the UI (TcpServer.Status.cs)
        partial void UpdateListenerStatus(bool listening);
        partial void UpdateClientsCounter(int clientsCounter);

        public TcpServer(int port, string localIpAddress = LOCAL_ETHERNET_IP_ALL_INTF)
        {
            _port = port;
            _localAddress = IPAddress.Parse(localIpAddress);
            _uiContext = SynchronizationContext.Current;
            ObsListOfTcpClient = new ObservableCollection<TcpDevice>();
        }

        public void StartListener()
        {
            try
            {
                // Reset so that a server stopped by Dispose can listen again.
                _terminated = false;
                _listener = new TcpListener(_localAddress, _port);
                _listener.Start();

                // AcceptTcpClient blocks, so accepting runs on a background thread that does not
                // keep the process alive.
                _acceptThread = new Thread(new ThreadStart(AcceptClients));
                _acceptThread.IsBackground = true;
                _acceptThread.Start();

                _log.Info(string.Format("StartListener> TCP server listening on {0}:{1}", _localAddress, _port));
                UpdateListenerStatus(true);
            }
            catch (Exception e)
            {
                _log.Error(string.Format("StartListener> Unable to listen on {0}:{1}: {2}", _localAddress, _port, e.Message));
                UpdateListenerStatus(false);
            }
        }

        public void Dispose()
        {
            // Set before the listener stops, so the exception that Stop causes in AcceptTcpClient
            // is not logged as an error and the accept loop ends.
            _terminated = true;

            try
            {
                if (_listener != null)
                    _listener.Stop();
            }
            catch (Exception e)
            {
                _log.Error(string.Format("Dispose> EXCEPTION:{0}", e));
            }

            // GetAllConnections returns a copy, so RemoveClient can change _connections while this
            // loop runs.
            foreach (ClientConnection conn in GetAllConnections())
            {
                RemoveClient(conn);
            }

            UpdateListenerStatus(false);
            _log.Info(string.Format("Dispose> TCP server on port {0} stopped", _port));
        }

        /// <summary>
        /// Drops the devices whose connection has been closed
        /// </summary>
        public void CheckAllConnections()
        {
            foreach (ClientConnection conn in GetAllConnections())
            {
                if (!IsConnected(conn))
                {
                    _log.Info(string.Format("CheckAllConnections> Client {0} disconnected", conn.Device.EndPoint));
                    RemoveClient(conn);
                }
            }

            // The counter is refreshed even when nothing was removed.
            RunOnUiThread(() => UpdateClientsCounter(ObsListOfTcpClient.Count));
        }

        public void SendASCIIPacket(string packet, IPEndPoint endPoint)
        {
            // An unknown endpoint throws InvalidOperationException here; neither that nor a write
            // failure is caught in this method, so both reach the caller.
            ClientConnection conn = GetConnection(endPoint);

            WriteToDevice(conn, Encoding.ASCII.GetBytes(packet));
            _log.Info(string.Format("SendASCIIPacket> Client {0} ===> Sent:{1}", endPoint, packet));
        }

        #region UPGRADE FW

        /// <summary>
        /// From now on the answers of the device are read by the firmware upgrade exchanges
        /// </summary>
        public void StartFwUpgrade(IPEndPoint endPoint)
        {
            // An unknown endpoint is only logged; nothing switches mode.
            ClientConnection conn = FindConnection(endPoint);

            if (conn != null)
            {
                // Under ReadLock the receiving thread cannot be inside Read while the flag flips;
                // afterwards it only sleeps, and upgrade reads fail after CMD_WAIT_RESP_TIMEOUT
                // instead of blocking forever.
                lock (conn.ReadLock)
                {
                    conn.FwUpgradeRunning = true;
                    conn.Stream.ReadTimeout = DrviConstants.CMD_WAIT_RESP_TIMEOUT;
                }
                _log.Info(string.Format("StartFwUpgrade> Client {0} ===> Firmware upgrade started", endPoint));
            }
            else
            {
                _log.Error(string.Format("StartFwUpgrade> Client {0} not connected", endPoint));
            }
        }

        public void StopFwUpgrade(IPEndPoint endPoint)
        {
            ClientConnection conn = FindConnection(endPoint);

            if (conn != null)
            {
                lock (conn.ReadLock)
                {
                    // The infinite timeout is restored before the flag clears, so the receiving
                    // thread never reads with the upgrade timeout.
                    conn.Stream.ReadTimeout = Timeout.Infinite;
                    conn.FwUpgradeRunning = false;
                }
                _log.Info(string.Format("StopFwUpgrade> Client {0} ===> Firmware upgrade stopped", endPoint));
            }
            else
            {
                _log.Warn(string.Format("StopFwUpgrade> Client {0} not connected", endPoint));
            }
        }

        /// <summary>
        /// Like the other SendReceive methods, it is meant to run between StartFwUpgrade and
        /// StopFwUpgrade, when the receiving thread leaves the stream alone.
        /// </summary>
        public bool SendReceiveUnlockTestCmd(IPEndPoint endPoint)
        {
            return SendReceiveSimpleCmd(endPoint, DrviConstants.CMD_UNLOCK_TEST_CMD, DrviConstants.CMD_UNLOCK_TEST_CMD_RESP);
        }

        public bool SendReceiveSetManualModeCmd(IPEndPoint endPoint)
        {
            return SendReceiveSimpleCmd(endPoint, DrviConstants.CMD_SET_MANUAL_MODE, DrviConstants.CMD_SET_MANUAL_MODE_RESP);
        }

        /// <summary>
        /// Stops the drive and polls its status until it is stopped
        /// </summary>
        public bool SendReceiveDeviceReady(IPEndPoint endPoint)
        {
            // Two phases: first wait for the stop command to be accepted, then poll the drive
            // status until it reports stopped; true only if both succeed.
            bool retVal = false;

            try
            {
                ClientConnection conn = GetConnection(endPoint);
                byte[] readMessage = new byte[MAX_DIM_FW_RCV_BUFF];
                int bytesRead = 0;
                string strMsg = string.Empty;

                WriteToDevice(conn, Encoding.ASCII.GetBytes(DrviConstants.CMD_SET_STOP_DRIVE));
                _log.Info(string.Format("SendReceiveDeviceReady> Client {0} ===> Sent:{1}", endPoint, DrviConstants.CMD_SET_STOP_DRIVE));

                bool done = false;
                UInt16 retries = 0;
                // Phase one: any answer without the acceptance text counts as a retry, and a
                // zero-byte read (timeout or closed connection) ends the phase at once.
                while (!done)
                {
                    bytesRead = ReadFromDevice(conn, readMessage);
                    if (bytesRead > 0)
                    {
                        strMsg = Encoding.ASCII.GetString(readMessage, 0, bytesRead);
                        _log.Info(string.Format("SendReceiveDeviceReady> Client {0} ===> Received:{1}", endPoint, strMsg));
                        if (strMsg.Contains(DrviConstants.RESP_STOP_DRIVE_CMD_ACCEPTED))
                        {
                            done = true;
                            _log.Info("SendReceiveDeviceReady> Device answered correctly. Command accepted.");
                        }
                        else
                        {
                            retries++;
                        }
                    }
                    else
                    {
                        _log.Error("SendReceiveDeviceReady> Problem with device connection or timeout");
                        break;
                    }

                    if (retries > MAX_RECV_RETRIES)
                    {
                        break;
                    }
                }

                // Retries are not reset here, so phase two continues from the count left by phase
                // one and both phases share the same limit of 11 unexpected answers.
                if (done)
                {
                    done = false;
                    // retryCycle true means the last answer did not contain the acceptance text,
                    // so the next pass only reads again and sends no new status request.
                    bool retryCycle = false;
                    while (!done)
                    {
                        if (!retryCycle)
                        {
                            // polling
                            WriteToDevice(conn, Encoding.ASCII.GetBytes(DrviConstants.CMD_GET_DRIVE_STATUS));
                            _log.Info(string.Format("SendReceiveDeviceReady> Client {0} ===> Sent:{1}", endPoint, DrviConstants.CMD_GET_DRIVE_STATUS));
                        }

                        bytesRead = ReadFromDevice(conn, readMessage);
                        if (bytesRead > 0)
                        {
                            strMsg = Encoding.ASCII.GetString(readMessage, 0, bytesRead);
                            _log.Info(string.Format("SendReceiveDeviceReady> Client {0} ===> Received:{1}", endPoint, strMsg));
                            if (strMsg.Contains(DrviConstants.RESP_STOP_DRIVE_STATUS_STOPPED))
                            {
                                done = true;
                                retVal = true;
                                _log.Info("SendReceiveDeviceReady> Device drive stopped! Fw update can start ..");
                            }
                            else
                            {
                                // a repeated answer is discarded, while a polling is repeated
                                if (strMsg.Contains(DrviConstants.RESP_STOP_DRIVE_CMD_ACCEPTED))
                                {
                                    // After another acceptance answer the loop sleeps
                                    // MSECS_WAIT_DRIVE_STOPPING and then sends a new status
                                    // request; after any other answer it reads again at once.
                                    retryCycle = false;
                                    _log.Info("SendReceiveDeviceReady> Device drive stopping ..");
                                }
                                else
                                {
                                    retryCycle = true;
                                }
                                retries++;
                                if (retries > MAX_RECV_RETRIES)
                                {
                                    _log.Error("SendReceiveDeviceReady> End of retries");
                                    break;
                                }
                                else if (!retryCycle)
                                {
                                    Thread.Sleep(MSECS_WAIT_DRIVE_STOPPING);
                                }
                            }
                        }
                        else
                        {
                            _log.Error("SendReceiveDeviceReady> Problem with device connection or timeout");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including GetConnection's for an unknown endpoint or a failed
                // write, gives false.
                retVal = false;
                _log.Error(string.Format("SendReceiveDeviceReady> Client {0} ===> EXCEPTION:{1}", endPoint, e));
            }

            return retVal;
        }

        /// <summary>
        /// Sends a firmware upgrade packet ($X + packet) and checks the device's answer
        /// </summary>
        public bool SendReceiveFwChunk(byte[] chunk, IPEndPoint endPoint, int remainingChunks)
        {
            bool retVal = false;

            // The packet type is byte 2 of the chunk; it is read before the try, so a chunk
            // shorter than 3 bytes throws to the caller.
            byte msgType = chunk[2];
            UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE uFwMsgType = (UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE)msgType;
            try
            {
                ClientConnection conn = GetConnection(endPoint);
                byte[] readMessage = new byte[MAX_DIM_FW_RCV_BUFF];
                int bytesRead = 0;
                bool recvDone = false;
                UInt16 recvRetries = 0;

                // On the wire the packet is "$X" followed by the unchanged chunk, e.g. a 100-byte
                // chunk becomes a 102-byte packet.
                byte[] cmd = Encoding.ASCII.GetBytes(FW_CHUNK_CMD);
                byte[] pkt = new byte[chunk.Length + cmd.Length];
                Array.Copy(cmd, 0, pkt, 0, cmd.Length);
                Array.Copy(chunk, 0, pkt, cmd.Length, chunk.Length);
                WriteToDevice(conn, pkt);
                _log.Info(string.Format("SendReceiveFwChunk> Client {0} ===> Sent CHUNK of type {1}, packet length={2}, remaining chunks={3}",
                    endPoint, uFwMsgType, pkt.Length, remainingChunks));

                while (!recvDone)
                {
                    bytesRead = ReadFromDevice(conn, readMessage);

                    // A zero-byte read fails the parse as too short, so a timeout counts as a
                    // failed answer.
                    retVal = ParseFwChunkResponse(bytesRead, readMessage, msgType);

                    // the answer to the start transfer has to arrive; the answers to the other packets are read once
                    if (uFwMsgType == UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_START_TRANSFER)
                    {
                        // For a start transfer packet retVal ends as the result of the last of up
                        // to 6 reads; every other packet type uses the first read's result.
                        recvDone = retVal;
                        if (!recvDone)
                        {
                            recvRetries++;
                            if (recvRetries > MAX_FW_START_RECV_RETRIES)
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
                _log.Error(string.Format("SendReceiveFwChunk> Client {0} ===> EXCEPTION:{1}", endPoint, e));
            }

            return retVal;
        }

        private bool ParseFwChunkResponse(int bytesRead, byte[] readMessage, byte msgType)
        {
            bool retVal = false;

            // The answer must be longer than "$X" and start with it before UpgradeFwPacketsBuilder
            // checks the rest against the packet type sent.
            if (bytesRead > FW_CHUNK_CMD.Length)
            {
                if (Encoding.ASCII.GetString(readMessage, 0, FW_CHUNK_CMD.Length) == FW_CHUNK_CMD)
                {
                    string absErrorMessage = string.Empty;
                    UpgradeFwPacketsBuilder upgradeFwPacketsBuilder = new UpgradeFwPacketsBuilder();
                    if (upgradeFwPacketsBuilder.ParseFwChunkResponse(bytesRead, readMessage, msgType, ref absErrorMessage)
                        == UpgradeFwPacketsBuilder.FW_UPGRADE_RESULT.FW_UPGRADE_RES_OK)
                    {
                        retVal = true;
                        _log.Info(string.Format("CHUNK ANSWER OK! Msg Type={0}", (UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE)msgType));
                    }
                    else
                    {
                        _log.Error(string.Format("CHUNK ANSWER ERROR! Msg Type={0}, Msg Error={1}", (UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE)msgType, absErrorMessage));
                    }
                }
                else
                {
                    _log.Error("CHUNK ANSWER WRONG HEADER");
                }
            }
            else
            {
                _log.Error("CHUNK ANSWER TOO SHORT");
            }

            return retVal;
        }

        /// <summary>
        /// True only when an answer containing resp arrives; up to 10 other answers are skipped,
        /// and a zero-byte read, an 11th other answer or an exception gives false.
        /// </summary>
        private bool SendReceiveSimpleCmd(IPEndPoint endPoint, string cmd, string resp)
        {
            bool retVal = false;

            try
            {
                ClientConnection conn = GetConnection(endPoint);

                WriteToDevice(conn, Encoding.ASCII.GetBytes(cmd));
                _log.Info(string.Format("SendReceiveSimpleCmd> Client {0} ===> Sent:{1}", endPoint, cmd));

                bool done = false;
                byte[] readMessage = new byte[MAX_DIM_FW_RCV_BUFF];
                string strMsg = string.Empty;
                int iLoop = 0;
                while (!done)
                {
                    int bytesRead = ReadFromDevice(conn, readMessage);
                    if (bytesRead > 0)
                    {
                        strMsg = Encoding.ASCII.GetString(readMessage, 0, bytesRead);
                        _log.Info(string.Format("SendReceiveSimpleCmd> Client {0} ===> Received:{1}", endPoint, strMsg));
                        if (strMsg.Contains(resp))
                        {
                            done = true;
                            retVal = true;
                            _log.Info("SendReceiveSimpleCmd> Device answered correctly. Command accepted.");
                        }
                        else
                        {
                            iLoop++;
                        }
                    }
                    else
                    {
                        _log.Error("SendReceiveSimpleCmd> Problem with device connection or timeout");
                        break;
                    }

                    if (iLoop > MAX_RECV_RETRIES)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(string.Format("SendReceiveSimpleCmd> Client {0} ===> EXCEPTION:{1}", endPoint, e));
            }

            return retVal;
        }

        #endregion

        private void AcceptClients()
        {
            while (!_terminated)
            {
                try
                {
                    // Blocks until a device connects.
                    TcpClient client = _listener.AcceptTcpClient();
                    AddClient(client);
                }
                catch (Exception e)
                {
                    if (!_terminated)
                    {
                        _log.Error(string.Format("AcceptClients> EXCEPTION:{0}", e.Message));
                    }
                }
            }
        }

        private void AddClient(TcpClient client)
        {
            IPEndPoint remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;

            ClientConnection conn = new ClientConnection
            {
                Client = client,
                Stream = client.GetStream(),
                Device = new TcpDevice
                {
                    EndPoint = remoteEndPoint,
                    IpAddress = remoteEndPoint.Address.ToString(),
                    SerialNumber = Const.DEV_INFO_UNKNOWN,
                    FwVersion = Const.DEV_INFO_UNKNOWN
                }
            };

            // Stored before the device reaches the list and before its receiving thread starts, so
            // FindConnection already finds it when the UI shows the device.
            lock (_connectionsLock)
            {
                _connections[remoteEndPoint] = conn;
            }

            // With a captured context, Send makes the accept thread wait until the list has been
            // updated.
            RunOnUiThread(() =>
            {
                ObsListOfTcpClient.Add(conn.Device);
                UpdateClientsCounter(ObsListOfTcpClient.Count);
            });

            _log.Info(string.Format("AddClient> Client {0} connected", remoteEndPoint));

            // One background receiving thread for each client; when it ends, it removes its own
            // connection.
            Thread receiveThread = new Thread(() => ReceiveFromClient(conn));
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        /// <summary>
        /// Can be reached for the same connection from its receiving thread, CheckAllConnections
        /// and Dispose; Close runs each time, but only the call that actually removes the entry
        /// updates the list, so the device leaves ObsListOfTcpClient once.
        /// </summary>
        private void RemoveClient(ClientConnection conn)
        {
            bool removed = false;

            lock (_connectionsLock)
            {
                // The identity check keeps a newer connection from the same endpoint in place.
                if (_connections.TryGetValue(conn.Device.EndPoint, out ClientConnection listed) && (listed == conn))
                {
                    removed = _connections.Remove(conn.Device.EndPoint);
                }
            }

            try
            {
                conn.Client.Close();
            }
            catch (Exception e)
            {
                _log.Error(string.Format("RemoveClient> EXCEPTION:{0}", e.Message));
            }

            if (removed)
            {
                RunOnUiThread(() =>
                {
                    ObsListOfTcpClient.Remove(conn.Device);
                    UpdateClientsCounter(ObsListOfTcpClient.Count);
                });

                _log.Info(string.Format("RemoveClient> Client {0} removed", conn.Device.EndPoint));
            }
        }

        private void ReceiveFromClient(ClientConnection conn)
        {
            byte[] msgNetRecv = new byte[Const.MAX_DIM_RCV_BUFF];
            string recvTail = string.Empty;   // a frame begun in the last read, not yet complete

            while (!_terminated)
            {
                int resCode = -1;

                // During an upgrade the thread only sleeps and never touches the stream.
                if (conn.FwUpgradeRunning)
                {
                    Thread.Sleep(Const.MSECS_RCV_READ_TIMEOUT);
                    continue;
                }

                try
                {
                    // Poll takes microseconds, so this waits MSECS_RCV_READ_TIMEOUT ms; it returns
                    // true when data is available and also when the connection was closed or
                    // reset, which then shows up as a zero-byte read.
                    if (conn.Client.Client.Poll(Const.MSECS_RCV_READ_TIMEOUT * 1000, SelectMode.SelectRead))
                    {
                        lock (conn.ReadLock)
                        {
                            // Checked again under the lock, because StartFwUpgrade may have set
                            // the flag between Poll and the lock.
                            if (!conn.FwUpgradeRunning)
                            {
                                resCode = conn.Stream.Read(msgNetRecv, 0, msgNetRecv.Length);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Debug(string.Format("ReceiveFromClient> Client {0} ===> {1}", conn.Device.EndPoint, e.Message));
                    // Any exception is handled like a closed connection.
                    resCode = 0;
                }

                // 0 (closed or failed) ends the thread; -1 (poll timed out, or an upgrade began)
                // just loops again.
                if (resCode == 0)
                {
                    break;
                }
                else if (resCode > 0)
                {
                    // Example: tail "$V1234" plus new data "567#$C89" gives "$V1234567#$C89"; the
                    // last '$' has no '#' after it, so "$C89" becomes the new tail and
                    // "$V1234567#" is handled now. Text without any '$' is handled whole.
                    string tcpRecv = recvTail + Encoding.ASCII.GetString(msgNetRecv, 0, resCode);
                    int tailStart = tcpRecv.LastIndexOf('$');
                    recvTail = ((tailStart >= 0) && (tcpRecv.IndexOf('#', tailStart) < 0)) ? tcpRecv.Substring(tailStart) : string.Empty;
                    if (tcpRecv.Length > recvTail.Length)
                        ManageReceivedData(conn.Device, tcpRecv.Substring(0, tcpRecv.Length - recvTail.Length));
                }
            }

            RemoveClient(conn);
        }

        private void ManageReceivedData(TcpDevice device, string tcpRecv)
        {
            _log.Debug(string.Format("ManageReceivedData> Client {0} ===> Received:{1}", device.EndPoint, tcpRecv));

            // A frame is '$', one type letter from A to E or G to Z, then one or more characters
            // other than '#', then '#'. Data with no frame in it is stored whole as the command
            // answer.
            MatchCollection mc = Regex.Matches(tcpRecv, UVIX_FRAME_PATTERN);
            if (mc.Count == 0)
            {
                SetCmdAnswer(device, tcpRecv);
            }

            foreach (Match m in mc)
            {
                string uvixFrame = m.Groups[0].Value;
                // C, O and V frames update the device's identity; any other frame becomes the
                // command answer, so when several arrive together the last one is kept.
                switch (m.Groups["Cmd"].Value)
                {
                    case "C":
                    case "O":
                    case "V":
                        ManageDeviceFrame(device, uvixFrame);
                        break;
                    default:
                        SetCmdAnswer(device, uvixFrame);
                        break;
                }
            }
        }

        /// <summary>
        /// Configuration, operating status and process variables frames: device id (the serial number shown),
        /// firmware version (variable 1) and bootloader activation request (variable 999) of the board (slave 000)
        /// </summary>
        private void ManageDeviceFrame(TcpDevice device, string uvixFrame)
        {
            // The device id is read at fixed offsets only from a frame at least one header long.
            if (uvixFrame.Length >= Const.MSG_LEN_HEADER)
            {
                string deviceId = uvixFrame.Substring(Const.MSG_LEN_PRE_DEV_ID_PART, Const.MSG_LEN_DEV_ID);
                if (device.SerialNumber != deviceId)
                {
                    device.SerialNumber = deviceId;
                }
            }

            // Only V frames carry variables; C and O frames supply just the device id.
            if (uvixFrame[1] != 'V')
                return;

            // The trailing '#' is trimmed and the header part before the first separator is
            // skipped; only the first argument block beginning with "000" is used.
            string boardArgs = uvixFrame.TrimEnd('#').Split(Const.MSG_HEADER_BODY_SEPARATOR).Skip(1)
                .FirstOrDefault(arg => arg.StartsWith(MSG_SLAVE_ID_BOARD));
            if (boardArgs == null)
                return;

            foreach (string arg in boardArgs.Split(MSG_ARGS_SEPARATOR))
            {
                string[] parsedArg = arg.Split(MSG_VAR_VALUE_SEPARATOR);
                // Arguments that are not of the form number=value are skipped.
                if ((parsedArg.Length != 2) || !int.TryParse(parsedArg[0], out int code))
                    continue;

                if (code == MSG_VAR_ID_FW_VERSION)
                {
                    device.FwVersion = parsedArg[1];
                }
                else if (code == int.Parse(Const.BOOT_LOADER_ACTIVATION_REQUEST_VAR_ID))
                {
                    // The event fires only when the value changes, so repeated frames with the
                    // same value do not notify again.
                    if (device.BootLoaderActivation != parsedArg[1])
                    {
                        device.BootLoaderActivation = parsedArg[1];

                        // Only the value "1" is reported as an activation request; any other value
                        // is reported as false.
                        UiBootCmdEventArgs e = new UiBootCmdEventArgs
                        {
                            BootLoaderActivation = (parsedArg[1] == BOOT_LOADER_ACTIVATION_REQUESTED),
                            SerialNumber = device.SerialNumber
                        };
                        _log.Info(string.Format("ManageDeviceFrame> Client {0} ===> Bootloader activation={1}", device.EndPoint, parsedArg[1]));
                        RunOnUiThread(() => NotifyUIBootloaderRequestActivation?.Invoke(this, e));
                    }
                }
            }
        }

        private void SetCmdAnswer(TcpDevice device, string answer)
        {
            device.CmdAnswer = answer;
            // Local time of the answer.
            device.TimeOfAnswer = DateTime.Now.ToString(TIME_OF_ANSWER_FORMAT);
        }

        private bool IsConnected(ClientConnection conn)
        {
            try
            {
                Socket socket = conn.Client.Client;
                if (!socket.Connected)
                    return false;

                // readable with nothing to read: closed by the device (read lock: no data taken meanwhile)
                lock (conn.ReadLock)
                {
                    // During an upgrade the socket is not polled and counts as connected, so
                    // CheckAllConnections does not drop a device while its answers are being
                    // awaited.
                    return conn.FwUpgradeRunning || !(socket.Poll(0, SelectMode.SelectRead) && (socket.Available == 0));
                }
            }
            catch (Exception)
            {
                // Any exception counts as disconnected.
                return false;
            }
        }

        private void WriteToDevice(ClientConnection conn, byte[] data)
        {
            // Write failures propagate; the SendReceive methods catch them, while SendASCIIPacket
            // passes them on to its caller.
            conn.Stream.Write(data, 0, data.Length);
            conn.Stream.Flush();
        }

        /// <summary>
        /// Reads an answer of the device: 0 bytes if the connection is closed or no answer came in time
        /// </summary>
        private int ReadFromDevice(ClientConnection conn, byte[] buffer)
        {
            try
            {
                // With the upgrade ReadTimeout, a timeout arrives as an IOException and is
                // returned as 0, the same as a closed connection.
                return conn.Stream.Read(buffer, 0, buffer.Length);
            }
            catch (IOException e)
            {
                _log.Warn(string.Format("ReadFromDevice> Client {0} ===> {1}", conn.Device.EndPoint, e.Message));
                return 0;
            }
        }

        private ClientConnection FindConnection(IPEndPoint endPoint)
        {
            lock (_connectionsLock)
            {
                _connections.TryGetValue(endPoint, out ClientConnection conn);
                return conn;
            }
        }

        private ClientConnection GetConnection(IPEndPoint endPoint)
        {
            // Unlike FindConnection, which returns null, this throws for an unknown endpoint.
            ClientConnection conn = FindConnection(endPoint);

            if (conn == null)
                throw new InvalidOperationException(string.Format("No device connected from {0}", endPoint));

            return conn;
        }

        private List<ClientConnection> GetAllConnections()
        {
            lock (_connectionsLock)
            {
                // The copy is taken under the lock, so callers can loop over it without holding
                // the lock.
                return _connections.Values.ToList();
            }
        }

        private void RunOnUiThread(Action action)
        {
            if (_uiContext != null)
            {
                // Send blocks the calling thread until the action has run on the captured context.
                _uiContext.Send(_ => action(), null);
            }
            else
            {
                // Without a context, the lock only keeps these actions from running at the same
                // time as one another.
                lock (_uiLock)
                {
                    action();
                }
            }
        }
    }
}
