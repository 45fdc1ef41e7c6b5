using FenriRio.Core.Logging;
using System;
using System.Net;
using System.Net.Sockets;

namespace EthernetConfig
{
    /// <summary>
    /// UDP client and endpoint used by the listener
    /// </summary>
    public struct UdpState
    {
        public UdpClient Client;
        public IPEndPoint EndPoint;
    }

    /// <summary>
    /// UDP listener/sender: listens on localIp:localPort from construction on, raises DataRcvd for every datagram
    /// received and sends to remotePort of one host (unicast) or of all hosts of a class C network (broadcast).
    /// Datagrams are sent from the listening socket, so the devices answer to the listening port.
    /// </summary>
    public class clsUDP
    {
        private const string LOGGER = "UdpLogger";
        private const string CLASS_BROADCAST_HOST_PART = ".255";

        private NLogLogger _log = new NLogLogger(LOGGER);
        private int _remotePort;

        public delegate void DataRcvdEventHandler(byte[] DData, IPEndPoint RIpEndPoint);
        public event DataRcvdEventHandler DataRcvd;

        /// <summary>
        /// Listening client and local endpoint
        /// </summary>
        public UdpState State;

        public bool IsListening { get; private set; }

        public clsUDP(int localPort, int remotePort, string localIp)
        {
            _remotePort = remotePort;
            State.EndPoint = new IPEndPoint(IPAddress.Parse(localIp), localPort);

            try
            {
                State.Client = new UdpClient(State.EndPoint);
                // Without it, sends to an a.b.c.255 address fail with a SocketException.
                State.Client.EnableBroadcast = true;
                // Set before the first BeginReceive: a callback that completes at once checks this
                // flag to re-arm, and would otherwise end the loop.
                IsListening = true;
                State.Client.BeginReceive(new AsyncCallback(ReceiveCallback), State);
            }
            catch (Exception e)
            {
                IsListening = false;
                _log.Error(string.Format("clsUDP> Unable to listen on {0}: {1}", State.EndPoint, e.Message));
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // A boxed copy of State taken at BeginReceive. It holds the same UdpClient, so
            // StopListener still closes the socket this callback uses.
            UdpState state = (UdpState)ar.AsyncState;
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            byte[] data = null;

            try
            {
                data = state.Client.EndReceive(ar, ref remoteEndPoint);
            }
            catch (ObjectDisposedException)
            {
                // listener stopped
                return;
            }
            catch (SocketException e)
            {
                // e.g. an ICMP "port unreachable" for a datagram sent before: keep on listening
                _log.Warn(string.Format("ReceiveCallback> Port {0} ===> {1}", state.EndPoint.Port, e.Message));
            }

            // Null after a SocketException: nothing is raised, but the loop is still re-armed
            // below.
            if (data != null)
            {
                try
                {
                    // Handlers run on the receive callback's thread. Their exceptions are logged
                    // so that the receive loop survives.
                    DataRcvd?.Invoke(data, remoteEndPoint);
                }
                catch (Exception e)
                {
                    _log.Error(string.Format("ReceiveCallback> Port {0} ===> EXCEPTION in DataRcvd: {1}", state.EndPoint.Port, e));
                }
            }

            if (IsListening)
            {
                try
                {
                    state.Client.BeginReceive(new AsyncCallback(ReceiveCallback), state);
                }
                catch (ObjectDisposedException)
                {
                    // listener stopped by a DataRcvd handler
                }
            }
        }

        public void StopListener()
        {
            // Cleared before Close, so the callback woken by the close does not start another
            // receive.
            IsListening = false;

            if (State.Client != null)
            {
                State.Client.Close();
            }
        }

        /// <summary>
        /// Sends data to remotePort of every host of the class C network "a.b.c" (to a.b.c.255)
        /// </summary>
        public void SendDataClassBroadcast(byte[] data, string network)
        {
            IPEndPoint broadcastEndPoint = new IPEndPoint(IPAddress.Parse(network + CLASS_BROADCAST_HOST_PART), _remotePort);
            State.Client.Send(data, data.Length, broadcastEndPoint);
        }

        /// <summary>
        /// Sends data to remotePort of the host
        /// </summary>
        public void SendDataUnicast(byte[] data, string host)
        {
            IPEndPoint hostEndPoint = new IPEndPoint(IPAddress.Parse(host), _remotePort);
            State.Client.Send(data, data.Length, hostEndPoint);
        }
    }
}
