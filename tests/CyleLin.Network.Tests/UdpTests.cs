/*
 * Runs clsUDP on loopback against a plain UdpClient that plays the device. A unicast packet must
 * reach the device port from the listener's own port, and the device's reply must come back
 * through DataRcvd. A second instance on a port that is already bound must report that it is not
 * listening.
 */
using EthernetConfig;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CyleLin.Network.Tests
{
    // clsUDP on loopback (ports 24020-24023 on 127.0.0.1); the class C broadcast needs a real network and is not run here
    public class UdpTests
    {
        private const string LOOPBACK = "127.0.0.1";

        // T4: the server address sent unicast reaches the device's port, the device's ack comes back as DataRcvd
        [Fact]
        public void UnicastPacket_ReachesDevice_AndItsAnswerRaisesDataRcvd()
        {
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 24021)))
            {
                // Without this timeout, device.Receive would block forever if the packet never
                // arrived; with it, the call throws after 5000 ms and the test fails.
                device.Client.ReceiveTimeout = TestWait.MSECS_TIMEOUT;
                // The asserts below show the roles: the first port (24020) is the one clsUDP binds
                // and sends from, and the second (24021) is the device port it sends to.
                clsUDP udp = new clsUDP(24020, 24021, LOOPBACK);
                try
                {
                    Assert.True(udp.IsListening);
                    Assert.Equal(24020, udp.State.EndPoint.Port);

                    byte[] received = null;
                    IPEndPoint receivedFrom = null;
                    ManualResetEventSlim rcvd = new ManualResetEventSlim();
                    udp.DataRcvd += (data, remote) => { received = data; receivedFrom = remote; rcvd.Set(); };

                    string packet = "$I001|000;DALVERIA;123;127.0.0.1;1555#";
                    udp.SendDataUnicast(Encoding.ASCII.GetBytes(packet), LOOPBACK);

                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal(packet, Encoding.ASCII.GetString(device.Receive(ref from)));
                    Assert.Equal(24020, from.Port);

                    byte[] ack = Encoding.ASCII.GetBytes("U;DALVERIA;OK");
                    device.Send(ack, ack.Length, from);

                    // Wait returns false after the timeout, so a lost reply fails here instead of
                    // hanging; port 24021 in receivedFrom shows that the sender was the device
                    // socket.
                    Assert.True(rcvd.Wait(TestWait.MSECS_TIMEOUT));
                    Assert.Equal("U;DALVERIA;OK", Encoding.ASCII.GetString(received));
                    Assert.Equal(24021, receivedFrom.Port);
                }
                finally
                {
                    udp.StopListener();
                }
                Assert.False(udp.IsListening);
            }
        }

        // the window shows the UDP listener in error when the port is taken
        [Fact]
        public void PortAlreadyInUse_IsNotListening()
        {
            clsUDP first = new clsUDP(24022, 24023, LOOPBACK);
            // Same local port as first, so this one is expected not to bind; StopListener is still
            // called on both in finally.
            clsUDP second = new clsUDP(24022, 24023, LOOPBACK);
            try
            {
                Assert.True(first.IsListening);
                Assert.False(second.IsListening);
            }
            finally
            {
                first.StopListener();
                second.StopListener();
            }
        }
    }
}
