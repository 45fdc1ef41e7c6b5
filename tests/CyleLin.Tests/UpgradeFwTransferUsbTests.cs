/*
 * Runs a drive firmware upgrade through PacketsRouter's USB mode against a PtyDevice answering as
 * the board. Its OnReceived handler splits the program's bytes into "$X" packets and '#' commands.
 * Each packet gets a result-0 Answer of the same type, and some commands get fixed replies. After
 * the transfer and reboot, the test checks the exact order of the commands. It then checks the
 * five packets: a start packet with the chunk count, three chunks counting down, and an end packet
 * with the image checksum.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CyleLin.UpgradeFw;
using FenriRio.Core.Logging;
using UpgradeFwManager;
using Xunit;

namespace CyleLin.Tests
{
    [Collection("PacketsRouterMqtt")]
    public class UpgradeFwTransferUsbTests
    {
        static UpgradeFwTransferUsbTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // A "$X" chunk is 8 bytes of header ("$X", checksum, type, remaining, length) + payload; a command ends with '#'
        private static int FrameLength(byte[] pending)
        {
            if (pending.Length >= 2 && pending[0] == '$' && pending[1] == 'X')
                return (pending.Length >= 8 && pending.Length >= 8 + pending[7]) ? 8 + pending[7] : 0;
            return Array.IndexOf(pending, (byte)'#') + 1;
        }

        // T2: UpgradeDrivesCam's drive firmware upgrade over the USB virtual COM, against a board answering as a DRVI drive
        [Fact]
        public async Task DriveFirmwareGoesToTheBoardInChunksAfterItStops()
        {
            // 150 bytes of i*7 truncated to a byte; the start packet must announce 3 chunks for
            // them.
            byte[] image = Enumerable.Range(0, 150).Select(i => (byte)(i * 7)).ToArray();
            string file = Path.Combine(Path.GetTempPath(), "cylelin-fw-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(file, image);
            BlockingCollection<string> commands = new BlockingCollection<string>();
            BlockingCollection<byte[]> packets = new BlockingCollection<byte[]>();

            using PtyDevice device = new PtyDevice();
            device.OnReceived = d =>
            {
                byte[] frame;
                while ((frame = d.TryTake(FrameLength)) != null)
                {
                    if (frame[1] == 'X')
                    {
                        packets.Add(frame[2..]);
                        // frame[4] is the type byte after "$X" and the two checksum bytes; result
                        // 0 is the OK code, as the builder tests show.
                        d.Write(UpgradeFwPacketsBuilderTests.Answer(frame[4], 0));
                        continue;
                    }
                    string command = Encoding.ASCII.GetString(frame);
                    commands.Add(command);
                    string answer = command switch { "$TULANT!22#" => "$TUL;1#", "$TDM1#" => "$TDM;1#", "$TDS1#" => "$TDS;0#", "$TDS#" => "$TDS;1#", _ => null };
                    if (answer != null)
                        d.Write(answer);
                }
            };

            PacketsRouter pr = new PacketsRouter();
            // An empty host and port 0 are passed because only the USB side is used here.
            pr.Init("COM7: STMicroelectronics Virtual COM Port (COM7)", device.PortName, "", 0);
            try
            {
                pr.StartUsbFwUpgrade();
                Assert.True(await pr.WaitForDriveReadyAsync());
                UpgradeFwTransferUsb transfer = new UpgradeFwTransferUsb(pr, new NLogLogger("UpgradeDrivesCamLogger"));
                Assert.True(await transfer.TransferFirmwareAsync(file));
                pr.SendDeviceReboot();

                foreach (string expected in new[] { "$I000000000000000000012|000;USB;1;1#", "$TULANT!22#", "$TDM1#", "$TDS1#", "$TDS#", "$I001|000;REB;001#" })
                {
                    Assert.True(commands.TryTake(out string command, 5000));
                    Assert.Equal(expected, command);
                }
            }
            finally
            {
                pr.StopUsbFwUpgrade();
                File.Delete(file);
            }

            // start (3 chunks), chunks of 56 bytes with the remaining count, end with the image checksum
            byte[][] sent = packets.ToArray();
            Assert.Equal(5, sent.Length);
            Assert.Equal(new byte[] { 1, 0, 0, 2, 0, 3 }, sent[0][2..]);
            // p starts after "$X", so the big-endian remaining count sits at p[3..4] and the
            // payload starts at p[6].
            Assert.Equal(new[] { 2, 1, 0 }, sent[1..4].Select(p => p[3] << 8 | p[4]));
            Assert.Equal(image, sent[1..4].SelectMany(p => p[6..]));
            ushort checksum = new UpgradeFwPacketsBuilder().ComputeImageChecksum(image);
            Assert.Equal(new byte[] { 3, 0, 0, 2, (byte)(checksum >> 8), (byte)checksum }, sent[4][2..]);
        }
    }
}
