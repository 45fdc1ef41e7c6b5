using NetIdentConfiguration;
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CyleLin.Network.Tests
{
    // clsNetIdent against a UDP socket playing the device (ports 24030-24031 on 127.0.0.1, unicast instead of the broadcast)
    public class NetIdentTests
    {
        private const string LOOPBACK = "127.0.0.1";

        // Set IP address request of Hilscher's public note "netIC configuration with FTP script" (NetIdent payload, 118 bytes):
        // IP 192.168.1.11 to the device with Ethernet address 00:02:A2:4E:CB:A2, serial number 35970, mask 255.255.255.0;
        // master 192.168.1.10:25384, transaction id 1
        private const string HILSCHER_SET_ADDR_REQ =
            "48494e49000003e800000003000000010000207e00000000c0a8010a00006328c0a8010b" +
            "0002a24ecba200008c8200001038" + "00000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000" +
            "ffffff00";

        // T3: identify request -> reply raises NetIdentIdentifyReply; set IP request built from that reply -> reply raises NetIdentSetAddrReply
        [Fact]
        public void IdentifyAndSetIpAddress_RequestsAndRepliesParsedIntoEvents()
        {
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 24031)))
            {
                // Without a timeout, a master that never sends would hang the test in Receive;
                // with one, Receive throws instead.
                device.Client.ReceiveTimeout = TestWait.MSECS_TIMEOUT;
                clsNetIdent master = new clsNetIdent(LOOPBACK, 24030, 24031, LOOPBACK);
                master.StartNetIdentMaster();

                cNetIdentStruct identifyReply = null;
                cNetIdentStruct setAddrReply = null;
                ManualResetEventSlim identified = new ManualResetEventSlim();
                ManualResetEventSlim addressSet = new ManualResetEventSlim();
                // Both events are raised off the test thread, so each stores its argument and sets
                // a ManualResetEventSlim that the test waits on with a timeout.
                master.NetIdentIdentifyReply += d => { identifyReply = d; identified.Set(); };
                // the window stops the master from inside this event
                master.NetIdentSetAddrReply += d => { setAddrReply = d; master.Dispose(); addressSet.Set(); };

                master.SendNetIdentIdentifyReqMessage();

                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = device.Receive(ref from);
                // 32 bytes is the header alone. The test reads the message type at offset 8, the
                // master's address at 24 and its port at 28, all big endian.
                Assert.Equal(32, request.Length);
                Assert.Equal("HINI", Encoding.ASCII.GetString(request, 0, 4));
                Assert.Equal((uint)NetIdentMsgType.NETIDENTIDENTIFYREQ, ReadUInt32(request, 8));
                Assert.Equal(IPAddress.Loopback.GetAddressBytes(), request.Skip(24).Take(4).ToArray());
                Assert.Equal(24030u, ReadUInt32(request, 28));
                // The request leaves from the master's local port, and both replies go back to
                // that endpoint.
                Assert.Equal(24030, from.Port);

                byte[] hilscher = Convert.FromHexString(HILSCHER_SET_ADDR_REQ);
                byte[] reply = BuildReply(hilscher, NetIdentMsgType.NETIDENTIDENTIFYREPLY, "192.168.1.10", "NIC 52-RE");
                device.Send(reply, reply.Length, from);

                Assert.True(identified.Wait(TestWait.MSECS_TIMEOUT));
                Assert.Equal("HINI", identifyReply.dData.MagicCookie);
                // 0x1F is the flag word that BuildReply writes. The serial number and device type
                // below are carried over unchanged from the published packet.
                Assert.Equal(0x1Fu, identifyReply.dData.Flags);
                Assert.Equal("192.168.1.10", identifyReply.dData.DevIpAddress);
                Assert.Equal("00:02:A2:4E:CB:A2", identifyReply.dData.DevEthAddress);
                Assert.Equal(35970u, identifyReply.dData.SerialNumber);
                Assert.Equal(0x1038u, identifyReply.dData.DevType);
                Assert.Equal("NIC 52-RE", identifyReply.dData.DevName);

                // as the window does: new address, the device's raw identity, the mask
                master.SendNetIdentSetIpAddressReqMessage(IPAddress.Parse("192.168.1.11").GetAddressBytes(),
                    identifyReply.dStruct.D_ethernetAddress.ToArray(), identifyReply.dStruct.D_serialNumber.ToArray(),
                    identifyReply.dStruct.D_deviceType.ToArray(), IPAddress.Parse("255.255.255.0").GetAddressBytes());

                byte[] setRequest = device.Receive(ref from);
                // the published packet, but for the master's address, port and transaction id
                Assert.Equal(hilscher.Length, setRequest.Length);
                Assert.Equal(hilscher.Take(12), setRequest.Take(12));
                Assert.Equal(hilscher.Skip(16).Take(8), setRequest.Skip(16).Take(8));
                Assert.Equal(hilscher.Skip(32), setRequest.Skip(32));
                Assert.Equal(24030u, ReadUInt32(setRequest, 28));

                // Built from the master's own request, so only the type, flags, address and name
                // differ from what was sent.
                byte[] setReply = BuildReply(setRequest, NetIdentMsgType.NETIDENTSETADDRREPLY, "192.168.1.11", "NIC 52-RE");
                device.Send(setReply, setReply.Length, from);

                Assert.True(addressSet.Wait(TestWait.MSECS_TIMEOUT));
                Assert.Equal("HINI", setAddrReply.dData.MagicCookie);
                Assert.Equal("192.168.1.11", setAddrReply.dData.DevIpAddress);
                Assert.Equal("00:02:A2:4E:CB:A2", setAddrReply.dData.DevEthAddress);
            }
        }

        // the device's answer: the request's data with message type, validity flags (name, type, serial, Ethernet, IP), address and name
        private static byte[] BuildReply(byte[] request, NetIdentMsgType msgType, string ipAddress, string name)
        {
            // A copy, because the hilscher array is compared against the set request after its
            // identify reply is built.
            byte[] reply = (byte[])request.Clone();
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(8), (uint)msgType);
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(16), 0x1F);
            IPAddress.Parse(ipAddress).GetAddressBytes().CopyTo(reply, 32);
            // The name starts at offset 50 and overwrites bytes that were zero in the published
            // request.
            Encoding.ASCII.GetBytes(name).CopyTo(reply, 50);
            return reply;
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
        }
    }
}
