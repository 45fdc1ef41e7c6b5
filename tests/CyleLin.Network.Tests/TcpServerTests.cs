/*
 * Drives TcpServer from the device side over loopback TCP: each test starts a listener, connects a
 * TcpClient as the device and waits until the server lists it. The first and last tests write
 * device frames straight to the socket and check what the listed TcpDevice then shows. The
 * firmware tests hand the socket to FakeDevice, which runs on its own task, answers the ASCII
 * commands and the $X firmware packets, and records what it received for the asserts made once the
 * exchange is over. The firmware order the tests keep is StartFwUpgrade, then the SendReceive
 * steps or UpgradeFwTransferTcp, then StopFwUpgrade.
 */
using CyleLin.UpgradeFw;
using FenriRio.Core.Logging;
using ServerSocketComm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UpgradeFwManager;
using Xunit;

namespace CyleLin.Network.Tests
{
    // TcpServer against a TCP client playing the device (ports 24010-24012 on 127.0.0.1)
    public class TcpServerTests
    {
        private const string LOOPBACK = "127.0.0.1";
        /// <summary>
        /// Seventeen-character serial number carried by the V frames; the tests expect the server
        /// to report it back unchanged as SerialNumber and in the bootloader event.
        /// </summary>
        private const string DEVICE_ID = "02710000000012301";

        // T5: the device is listed, its frames fill serial number, firmware version and the bootloader request,
        // a packet sent to it arrives, its answer is kept, and it leaves the list when it closes
        [Fact]
        public void ConnectedDevice_IsListed_ExchangesPackets_AndIsDroppedWhenItCloses()
        {
            // Each test listens on its own port, 24010 to 24013, and disposes the server at the
            // end of its using block.
            using (TcpServer server = new TcpServer(24010, LOOPBACK))
            {
                UiBootCmdEventArgs bootArgs = null;
                ManualResetEventSlim bootEvent = new ManualResetEventSlim();
                // Subscribed before StartListener, so a frame that arrives early can't raise the
                // event before the handler is attached.
                server.NotifyUIBootloaderRequestActivation += (s, e) => { bootArgs = e; bootEvent.Set(); };
                server.StartListener();

                TcpClient device = new TcpClient();
                // Bounds the blocking read of the $TBT# packet below, so a packet that never comes
                // fails the test instead of hanging it.
                device.ReceiveTimeout = TestWait.MSECS_TIMEOUT;
                device.Connect(LOOPBACK, 24010);

                Assert.True(TestWait.Until(() => server.ObsListOfTcpClient.Count == 1));
                TcpDevice listed = server.ObsListOfTcpClient[0];
                Assert.Equal(LOOPBACK, listed.IpAddress);
                // The server tells devices apart by their remote endpoint, which is the client's
                // local port on the loopback address; the later sends are addressed with this
                // EndPoint.
                Assert.Equal(((IPEndPoint)device.Client.LocalEndPoint).Port, listed.EndPoint.Port);

                // Frame layout is $V, serial, body length in four digits, body, #; this body has
                // 17 characters, so the length field reads 0017.
                string body = "|000;1=2.05;999=1";
                Write(device, "$V" + DEVICE_ID + body.Length.ToString("D4") + body + "#");

                Assert.True(bootEvent.Wait(TestWait.MSECS_TIMEOUT));
                Assert.True(bootArgs.BootLoaderActivation);
                Assert.Equal(DEVICE_ID, bootArgs.SerialNumber);
                Assert.Equal(DEVICE_ID, listed.SerialNumber);
                Assert.Equal("2.05", listed.FwVersion);

                server.SendASCIIPacket("$TBT#", listed.EndPoint);
                // ReadCommand stops at the first #, so only this one packet is taken from the
                // stream.
                Assert.Equal("$TBT#", FakeDevice.ReadCommand(device.GetStream()));

                Write(device, "$TUL;1#");
                // An answer that arrives outside a firmware upgrade is expected to land in
                // CmdAnswer.
                Assert.True(TestWait.Until(() => listed.CmdAnswer == "$TUL;1#"));

                device.Close();
                // CheckAllConnections runs on every poll, so the server gets the chance to notice
                // the closed socket and drop the device from the list.
                Assert.True(TestWait.Until(() =>
                {
                    server.CheckAllConnections();
                    return server.ObsListOfTcpClient.Count == 0;
                }));
            }
        }

        // T6: the window's sequence (unlock, manual mode, drive stopped, then the transfer through UpgradeFwTransferTcp)
        [Fact]
        public async Task FirmwareUpgrade_UnlocksStopsDriveAndTransfersTheImage()
        {
            // Seed 7 gives the same image bytes on every run; the unique temporary file name keeps
            // runs apart, and the finally block deletes the file.
            byte[] firmware = new byte[450];
            new Random(7).NextBytes(firmware);
            string firmwareFile = Path.Combine(Path.GetTempPath(), "CyleLinNetworkTests_" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(firmwareFile, firmware);

            try
            {
                using (TcpServer server = new TcpServer(24011, LOOPBACK))
                {
                    server.StartListener();

                    TcpClient device = new TcpClient();
                    device.Connect(LOOPBACK, 24011);
                    Assert.True(TestWait.Until(() => server.ObsListOfTcpClient.Count == 1));
                    IPEndPoint endPoint = server.ObsListOfTcpClient[0].EndPoint;

                    FakeDevice fake = new FakeDevice(device);
                    // FakeDevice answers on a background task while the server calls below block
                    // waiting for its replies.
                    Task deviceTask = Task.Run(() => fake.Run());

                    // Between StartFwUpgrade and StopFwUpgrade the device's answers go to the
                    // SendReceive calls; after StopFwUpgrade the test expects CmdAnswer to be
                    // filled again.
                    server.StartFwUpgrade(endPoint);

                    Assert.True(server.SendReceiveUnlockTestCmd(endPoint));
                    Assert.True(server.SendReceiveSetManualModeCmd(endPoint));
                    // The fake answers $TDS1# with 0, then 0 to the first $TDS# poll and 1 to the
                    // second, which is why two $TDS# commands appear in the expected list.
                    Assert.True(server.SendReceiveDeviceReady(endPoint));

                    List<long> progress = new List<long>();
                    UpgradeFwTransferTcp transfer = new UpgradeFwTransferTcp(server, endPoint, new NLogLogger("CyleLinNetworkTests"));
                    // The test expects one progress event per acknowledged chunk, counting 1, 2, 3
                    // for the three chunks.
                    transfer.UpdateUIFwProgress += (s, e) => progress.Add(e.CurrentChunk);

                    Assert.True(await transfer.TransferFirmwareAsync(firmwareFile));

                    server.StopFwUpgrade(endPoint);

                    Assert.Equal(new[] { "$TULANT!22#", "$TDM1#", "$TDS1#", "$TDS#", "$TDS#" }, fake.Commands);
                    // start transfer with 3 chunks (200 + 200 + 50 bytes), chunks counted down, end transfer with the image checksum
                    Assert.Equal(3, fake.StartTotalChunks);
                    Assert.Equal(new[] { 2, 1, 0 }, fake.ChunkRemaining);
                    Assert.Equal(firmware, fake.Image.ToArray());
                    // The end packet must carry the checksum the builder computes over the whole
                    // 450-byte image, which the fake reads back big-endian.
                    Assert.Equal(new UpgradeFwPacketsBuilder().ComputeImageChecksum(firmware), fake.EndChecksum);
                    Assert.Equal(new long[] { 1, 2, 3 }, progress);

                    // back to normal reading: the next answer of the device is kept again
                    Write(device, "$TDS;1#");
                    Assert.True(TestWait.Until(() => server.ObsListOfTcpClient[0].CmdAnswer == "$TDS;1#"));

                    device.Close();
                    // WhenAny with a delay keeps the test from hanging if the fake's read loop
                    // does not end after the close.
                    await Task.WhenAny(deviceTask, Task.Delay(TestWait.MSECS_TIMEOUT));
                }
            }
            finally
            {
                File.Delete(firmwareFile);
            }
        }

        // a chunk refused by the device, and a device that is not connected
        [Fact]
        public async Task FirmwareUpgrade_ErrorAnswerAndUnknownDevice_Fail()
        {
            using (TcpServer server = new TcpServer(24012, LOOPBACK))
            {
                server.StartListener();

                TcpClient device = new TcpClient();
                device.Connect(LOOPBACK, 24012);
                Assert.True(TestWait.Until(() => server.ObsListOfTcpClient.Count == 1));
                IPEndPoint endPoint = server.ObsListOfTcpClient[0].EndPoint;

                FakeDevice fake = new FakeDevice(device);
                // Makes the fake answer every chunk packet with a checksum error.
                fake.ChunkResult = (byte)UpgradeFwPacketsBuilder.FW_UPGRADE_RESULT.FW_UPGRADE_RES_CHECKSUM_ERROR;
                Task deviceTask = Task.Run(() => fake.Run());

                server.StartFwUpgrade(endPoint);
                byte[] chunk = new UpgradeFwPacketsBuilder().BuildChunkTransfer(0, new byte[] { 1, 2, 3 });
                // One chunk with 0 remaining; the refused answer must make SendReceiveFwChunk
                // return false, while ChunkRemaining shows the chunk did reach the fake.
                Assert.False(server.SendReceiveFwChunk(chunk, endPoint, 0));
                Assert.Equal(new[] { 0 }, fake.ChunkRemaining);
                server.StopFwUpgrade(endPoint);

                // Port 1 on loopback matches no listed device: the plain send throws, the
                // SendReceive call returns false.
                IPEndPoint unknown = new IPEndPoint(IPAddress.Loopback, 1);
                Assert.Throws<InvalidOperationException>(() => server.SendASCIIPacket("$TBT#", unknown));
                Assert.False(server.SendReceiveUnlockTestCmd(unknown));

                device.Close();
                await Task.WhenAny(deviceTask, Task.Delay(TestWait.MSECS_TIMEOUT));
            }
        }

        // T5: a frame split across two reads still fills serial number and firmware version, and is no command answer
        [Fact]
        public void FrameSplitAcrossTwoReads_FillsSerialNumberAndFirmwareVersion()
        {
            using (TcpServer server = new TcpServer(24013, LOOPBACK))
            {
                server.StartListener();

                TcpClient device = new TcpClient();
                device.Connect(LOOPBACK, 24013);
                Assert.True(TestWait.Until(() => server.ObsListOfTcpClient.Count == 1));
                TcpDevice listed = server.ObsListOfTcpClient[0];

                // The body |000;1=2.06 has 11 characters, hence 0011.
                string frame = "$V" + DEVICE_ID + "0011|000;1=2.06#";
                // The first 12 characters end inside the serial number; the pause lets them arrive
                // as a separate read before the rest.
                Write(device, frame.Substring(0, 12));
                Thread.Sleep(300);
                Write(device, frame.Substring(12));

                Assert.True(TestWait.Until(() => listed.FwVersion == "2.06"));
                Assert.Equal(DEVICE_ID, listed.SerialNumber);
                // A V frame fills only the device fields and leaves CmdAnswer unset.
                Assert.Null(listed.CmdAnswer);
                device.Close();
            }
        }

        /// <summary>
        /// Writes the ASCII bytes straight to the socket, as the device would send them.
        /// </summary>
        private static void Write(TcpClient device, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            device.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// A DRVI drive on the other side of the TCP connection: answers the test commands and the $X firmware packets
        /// </summary>
        private class FakeDevice
        {
            private readonly TcpClient _client;
            /// <summary>
            /// Counts $TDS# polls over the fake's whole run, so from the second poll on every poll
            /// answers 1.
            /// </summary>
            private int _statusPolls = 0;

            /// <summary>
            /// Filled by Run on the device task and read by the test once the exchange is over; -1
            /// in StartTotalChunks or EndChecksum means no such packet came.
            /// </summary>
            public List<string> Commands = new List<string>();
            public int StartTotalChunks = -1;
            public List<int> ChunkRemaining = new List<int>();
            public List<byte> Image = new List<byte>();
            public int EndChecksum = -1;
            public byte ChunkResult = (byte)UpgradeFwPacketsBuilder.FW_UPGRADE_RESULT.FW_UPGRADE_RES_OK;

            public FakeDevice(TcpClient client)
            {
                _client = client;
                // A read that waits 15 s throws IOException, which ends Run the same way a closed
                // connection does.
                _client.ReceiveTimeout = 15000;
            }

            public void Run()
            {
                NetworkStream stream = _client.GetStream();
                try
                {
                    while (true)
                    {
                        // Every frame starts with two bytes: $X opens a binary firmware packet,
                        // anything else an ASCII command; null means the server side closed the
                        // socket.
                        byte[] start = ReadExactly(stream, 2);
                        if (start == null)
                            return;

                        if (Encoding.ASCII.GetString(start) == "$X")
                        {
                            // checksum(2) type(1) remaining(2) length(1) payload(length)
                            byte[] head = ReadExactly(stream, 6);
                            byte[] payload = ReadExactly(stream, head[5]);
                            byte type = head[2];
                            // Big-endian count of chunks still to follow, e.g. bytes 00 02 give 2.
                            int remaining = (head[3] << 8) | head[4];
                            switch ((UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE)type)
                            {
                                case UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_START_TRANSFER:
                                    // The total chunk count sits big-endian in the first two
                                    // payload bytes; 00 03 gives the 3 the test expects.
                                    StartTotalChunks = (payload[0] << 8) | payload[1];
                                    break;
                                case UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_CHUNK_TRANSFER:
                                    ChunkRemaining.Add(remaining);
                                    Image.AddRange(payload);
                                    break;
                                case UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_END_TRANSFER:
                                    EndChecksum = (payload[0] << 8) | payload[1];
                                    break;
                            }
                            // Only chunk packets are answered with ChunkResult; start and end
                            // packets are always acknowledged OK.
                            byte result = type == (byte)UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_CHUNK_TRANSFER
                                ? ChunkResult : (byte)UpgradeFwPacketsBuilder.FW_UPGRADE_RESULT.FW_UPGRADE_RES_OK;
                            // The answer echoes the packet's type and remaining count.
                            byte[] answer = BuildFwAnswer(type, remaining, result);
                            stream.Write(answer, 0, answer.Length);
                        }
                        else
                        {
                            // The two start bytes are already consumed, so they go back in front
                            // of the rest of the command up to its #.
                            string command = Encoding.ASCII.GetString(start) + ReadCommand(stream);
                            Commands.Add(command);
                            string answer = AnswerTo(command);
                            byte[] data = Encoding.ASCII.GetBytes(answer);
                            stream.Write(data, 0, data.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // connection closed
                }
                catch (ObjectDisposedException)
                {
                }
            }

            private string AnswerTo(string command)
            {
                // Any command not listed here gets $TERR#.
                switch (command)
                {
                    case "$TULANT!22#": return "$TUL;1#";
                    case "$TDM1#": return "$TDM;1#";
                    case "$TDS1#": return "$TDS;0#";
                    // stopping at the first poll, stopped at the second
                    case "$TDS#": return (++_statusPolls < 2) ? "$TDS;0#" : "$TDS;1#";
                    default: return "$TERR#";
                }
            }

            // $X + Fletcher-16 of the 5 bytes after it (big endian) + type + remaining chunks + length + result
            private static byte[] BuildFwAnswer(byte type, int remaining, byte result)
            {
                // Five-byte body: type, remaining as high and low byte, a length of 1, then the
                // one result byte; remaining 2 gives 00 02.
                byte[] body = new byte[] { type, (byte)(remaining >> 8), (byte)remaining, 1, result };
                ushort checksum = new UpgradeFwPacketsBuilder().ComputeImageChecksum(body);
                // 9 bytes in all: 2 for $X, 2 for the checksum, 5 for the body.
                byte[] answer = new byte[9];
                answer[0] = (byte)'$';
                answer[1] = (byte)'X';
                // Checksum high byte first, low byte second.
                answer[2] = (byte)(checksum >> 8);
                answer[3] = (byte)checksum;
                Array.Copy(body, 0, answer, 4, body.Length);
                return answer;
            }

            // an ASCII command, up to its closing #
            public static string ReadCommand(NetworkStream stream)
            {
                StringBuilder command = new StringBuilder();
                int b;
                // Reads one byte at a time so nothing after the # is taken from the stream; at end
                // of stream it returns whatever came, possibly without #.
                while ((b = stream.ReadByte()) != -1)
                {
                    command.Append((char)b);
                    if (b == '#')
                        break;
                }
                return command.ToString();
            }

            private static byte[] ReadExactly(NetworkStream stream, int count)
            {
                byte[] buffer = new byte[count];
                int read = 0;
                // Read may return fewer bytes than asked, so it loops until count bytes are in; a
                // 0 read means the peer closed, reported as null.
                while (read < count)
                {
                    int n = stream.Read(buffer, read, count - read);
                    if (n == 0)
                        return null;
                    read += n;
                }
                return buffer;
            }
        }
    }
}
