using EthernetConfig;
using FenriRio.Core.Logging;
using System;
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace NetIdentConfiguration
{
    public delegate void NetIdentReplyEventHandler(cNetIdentStruct d_NetIdent);

    /// <summary>
    /// NetIdent master (Hilscher netIdent protocol, UDP): sends the identify request and the set IP address request
    /// to the devices (limited broadcast, from port 25384 to port 25383 of the devices) and raises an event for every
    /// identify reply and set address reply received.
    ///
    /// Packet (all numbers big endian):
    ///   header  0 magic cookie "HINI", 4 version (1000), 8 message type (NetIdentMsgType), 12 transaction id,
    ///          16 flags, 20 error, 24 master IP address, 28 master UDP port                           (32 bytes)
    ///   data   32 IP address (4), 36 Ethernet address (6), 42 serial number (4), 46 device type (4),
    ///          50 device name (64, ASCII, zero filled), 114 subnet mask (4)                         (118 bytes)
    /// The identify request is the header alone; the set address request and the replies carry the data too.
    /// </summary>
    public class clsNetIdent : IDisposable
    {
        private const string LOGGER = "NetIdentLogger";

        private const int NETIDENT_MASTER_UDP_PORT = 25384;
        private const int NETIDENT_DEVICE_UDP_PORT = 25383;
        private const string NETIDENT_BROADCAST_ADDRESS = "255.255.255.255";

        private const string NETIDENT_MAGIC_COOKIE = "HINI";
        private const uint NETIDENT_VERSION = 1000;
        // flags of the set address request, as in Hilscher's published set address packet: 0x02 device type,
        // 0x04 serial number, 0x08 Ethernet address, 0x10 IP address, plus 0x20, 0x40 and 0x2000 (the name is not set)
        private const uint NETIDENT_SETADDR_REQ_FLAGS = 0x207E;

        private const int OFFS_MAGIC_COOKIE = 0;
        private const int OFFS_VERSION = 4;
        private const int OFFS_MSG_TYPE = 8;
        private const int OFFS_TRANSACTION_ID = 12;
        private const int OFFS_FLAGS = 16;
        private const int OFFS_ERROR = 20;
        private const int OFFS_MASTER_IP_ADDRESS = 24;
        private const int OFFS_MASTER_PORT = 28;
        private const int NETIDENT_HEADER_LEN = 32;

        private const int OFFS_IP_ADDRESS = 32;
        private const int OFFS_ETHERNET_ADDRESS = 36;
        private const int OFFS_SERIAL_NUMBER = 42;
        private const int OFFS_DEVICE_TYPE = 46;
        private const int OFFS_DEVICE_NAME = 50;
        private const int OFFS_NETMASK = 114;
        private const int NETIDENT_MSG_LEN = 118;

        private const int LEN_IP_ADDRESS = 4;
        private const int LEN_ETHERNET_ADDRESS = 6;
        private const int LEN_SERIAL_NUMBER = 4;
        private const int LEN_DEVICE_TYPE = 4;
        private const int LEN_DEVICE_NAME = 64;

        private NLogLogger _log = new NLogLogger(LOGGER);

        private string _localIpAddress;
        private int _localPort;
        private int _devicePort;
        private string _broadcastAddress;
        private clsUDP _udp;
        private uint _transactionId = 0;

        public event NetIdentReplyEventHandler NetIdentIdentifyReply;
        public event NetIdentReplyEventHandler NetIdentSetAddrReply;

        public clsNetIdent(string localIpAddress, int localPort = NETIDENT_MASTER_UDP_PORT,
            int devicePort = NETIDENT_DEVICE_UDP_PORT, string broadcastAddress = NETIDENT_BROADCAST_ADDRESS)
        {
            _localIpAddress = localIpAddress;
            _localPort = localPort;
            _devicePort = devicePort;
            _broadcastAddress = broadcastAddress;
        }

        /// <summary>
        /// Starts listening for the devices' replies on the adapter address
        /// </summary>
        public void StartNetIdentMaster()
        {
            _udp = new clsUDP(_localPort, _devicePort, _localIpAddress);
            _udp.DataRcvd += Udp_DataRcvd;

            // A failed listen is only logged; Send refuses to transmit while the master is not
            // listening.
            if (!_udp.IsListening)
            {
                _log.Error(string.Format("StartNetIdentMaster> Unable to listen on {0}:{1}", _localIpAddress, _localPort));
            }
        }

        /// <summary>
        /// Asks every device to identify itself
        /// </summary>
        public void SendNetIdentIdentifyReqMessage()
        {
            // The identify request is the 32-byte header alone, with flags 0.
            byte[] msg = BuildHeader(NETIDENT_HEADER_LEN, NetIdentMsgType.NETIDENTIDENTIFYREQ, 0);

            Send(msg);
        }

        /// <summary>
        /// Asks the device identified by Ethernet address, serial number and device type (as received in its
        /// identify reply) to take the IP address and subnet mask
        /// </summary>
        public void SendNetIdentSetIpAddressReqMessage(byte[] ipAddress, byte[] ethernetAddress, byte[] serialNumber,
            byte[] deviceType, byte[] netMask)
        {
            byte[] msg = BuildHeader(NETIDENT_MSG_LEN, NetIdentMsgType.NETIDENTSETADDRREQ, NETIDENT_SETADDR_REQ_FLAGS);

            // Each array must hold at least its field length (4, 6, 4, 4 and 4 bytes) or
            // Array.Copy throws ArgumentException. Bytes beyond that length are ignored.
            Array.Copy(ipAddress, 0, msg, OFFS_IP_ADDRESS, LEN_IP_ADDRESS);
            Array.Copy(ethernetAddress, 0, msg, OFFS_ETHERNET_ADDRESS, LEN_ETHERNET_ADDRESS);
            Array.Copy(serialNumber, 0, msg, OFFS_SERIAL_NUMBER, LEN_SERIAL_NUMBER);
            Array.Copy(deviceType, 0, msg, OFFS_DEVICE_TYPE, LEN_DEVICE_TYPE);
            Array.Copy(netMask, 0, msg, OFFS_NETMASK, LEN_IP_ADDRESS);

            Send(msg);
        }

        /// <summary>
        /// Unsubscribing before stopping keeps replies from raising events once disposal starts.
        /// _udp is nulled, so a second call does nothing, and Send then logs instead of sending.
        /// </summary>
        public void Dispose()
        {
            if (_udp != null)
            {
                _udp.DataRcvd -= Udp_DataRcvd;
                _udp.StopListener();
                _udp = null;
            }
        }

        private byte[] BuildHeader(int msgLen, NetIdentMsgType msgType, uint flags)
        {
            byte[] msg = new byte[msgLen];

            // Incremented before use, so the first request carries id 1. The arithmetic is
            // unchecked, so after 4294967295 the id wraps to 0.
            _transactionId++;

            Encoding.ASCII.GetBytes(NETIDENT_MAGIC_COOKIE).CopyTo(msg, OFFS_MAGIC_COOKIE);
            BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(OFFS_VERSION), NETIDENT_VERSION);
            BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(OFFS_MSG_TYPE), (uint)msgType);
            BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(OFFS_TRANSACTION_ID), _transactionId);
            BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(OFFS_FLAGS), flags);
            BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(OFFS_ERROR), 0);
            // The master address field is 4 bytes, so only an IPv4 address fits. IPAddress.Parse
            // throws FormatException on an unparsable address, and the exception reaches the
            // caller of the send method.
            IPAddress.Parse(_localIpAddress).GetAddressBytes().CopyTo(msg, OFFS_MASTER_IP_ADDRESS);
            // The port goes into a 32-bit field, not a 16-bit one.
            BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(OFFS_MASTER_PORT), (uint)_localPort);

            return msg;
        }

        private void Send(byte[] msg)
        {
            if ((_udp != null) && _udp.IsListening)
            {
                _udp.SendDataUnicast(msg, _broadcastAddress);
            }
            else
            {
                _log.Error("Send> NetIdent master not started, message not sent");
            }
        }

        private void Udp_DataRcvd(byte[] DData, IPEndPoint RIpEndPoint)
        {
            // Only packets shorter than the header are dropped. A reply shorter than 118 bytes is
            // still parsed, and its missing fields read as zero through GetField.
            if (DData.Length < NETIDENT_HEADER_LEN)
            {
                _log.Warn(string.Format("Udp_DataRcvd> Packet too short ({0} bytes) from {1}", DData.Length, RIpEndPoint));
                return;
            }

            // Any value that is not one of the two reply types, request types included, is logged
            // at debug level and ignored.
            NetIdentMsgType msgType = (NetIdentMsgType)BinaryPrimitives.ReadUInt32BigEndian(DData.AsSpan(OFFS_MSG_TYPE));

            switch (msgType)
            {
                case NetIdentMsgType.NETIDENTIDENTIFYREPLY:
                    // With no handler subscribed, ?. skips the whole call, so ParseReply does not
                    // run and the reply is dropped.
                    NetIdentIdentifyReply?.Invoke(ParseReply(DData));
                    break;
                case NetIdentMsgType.NETIDENTSETADDRREPLY:
                    NetIdentSetAddrReply?.Invoke(ParseReply(DData));
                    break;
                default:
                    _log.Debug(string.Format("Udp_DataRcvd> Message type {0} from {1} ignored", (uint)msgType, RIpEndPoint));
                    break;
            }
        }

        private cNetIdentStruct ParseReply(byte[] data)
        {
            cNetIdentStruct reply = new cNetIdentStruct();

            reply.dStruct.D_ethernetAddress = GetField(data, OFFS_ETHERNET_ADDRESS, LEN_ETHERNET_ADDRESS);
            reply.dStruct.D_serialNumber = GetField(data, OFFS_SERIAL_NUMBER, LEN_SERIAL_NUMBER);
            reply.dStruct.D_deviceType = GetField(data, OFFS_DEVICE_TYPE, LEN_DEVICE_TYPE);

            reply.dData.MagicCookie = Encoding.ASCII.GetString(data, OFFS_MAGIC_COOKIE, NETIDENT_MAGIC_COOKIE.Length);
            reply.dData.Flags = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(OFFS_FLAGS));
            reply.dData.DevIpAddress = new IPAddress(GetField(data, OFFS_IP_ADDRESS, LEN_IP_ADDRESS)).ToString();
            // BitConverter gives "00-02-A2-1F-00-10" for the six bytes, which becomes
            // "00:02:A2:1F:00:10".
            reply.dData.DevEthAddress = BitConverter.ToString(reply.dStruct.D_ethernetAddress).Replace('-', ':');
            // Big endian: bytes 00 00 30 39 give 12345.
            reply.dData.SerialNumber = BinaryPrimitives.ReadUInt32BigEndian(reply.dStruct.D_serialNumber);
            reply.dData.DevType = BinaryPrimitives.ReadUInt32BigEndian(reply.dStruct.D_deviceType);
            // Keeps the text before the first zero byte. A name filling all 64 bytes is kept
            // whole, and a field starting with zero gives an empty string.
            reply.dData.DevName = Encoding.ASCII.GetString(GetField(data, OFFS_DEVICE_NAME, LEN_DEVICE_NAME)).Split('\0')[0];

            return reply;
        }

        /// <summary>
        /// Bytes of a field of the packet; the bytes missing from a shorter packet are zero
        /// </summary>
        private static byte[] GetField(byte[] data, int offset, int length)
        {
            byte[] field = new byte[length];

            // An offset at or past the end of the packet leaves the field all zero; otherwise only
            // the bytes present are copied.
            if (data.Length > offset)
            {
                Array.Copy(data, offset, field, 0, Math.Min(length, data.Length - offset));
            }

            return field;
        }
    }
}
