/*
 * Checks UpgradeFwPacketsBuilder's byte formats. A packet is a checksum, a type, a two-byte
 * remaining count, a length and the payload; the image checksum is Fletcher-16; and a "$X" answer
 * is judged on length, type, checksum and result code. Answer builds such answers and is reused by
 * the USB transfer test's fake board.
 */
using System.Linq;
using System.Text;
using UpgradeFwManager;
using Xunit;
using static UpgradeFwManager.UpgradeFwPacketsBuilder;

namespace CyleLin.Tests
{
    public class UpgradeFwPacketsBuilderTests
    {
        private readonly UpgradeFwPacketsBuilder _builder = new UpgradeFwPacketsBuilder();

        // checksum (big endian Fletcher-16 of the rest), type, remaining chunks, payload length, payload
        [Fact]
        public void PacketsCarryChecksumTypeRemainingLengthAndPayload()
        {
            // Worked checksum for the start packet: body 01 00 00 02 00 03 gives a running sum of
            // 6 and a sum of sums of 15, hence 0x0F06; the payload 0x0003 is the chunk count.
            Assert.Equal(new byte[] { 0x0F, 0x06, 0x01, 0x00, 0x00, 0x02, 0x00, 0x03 }, _builder.BuildStartTransfer(3));
            Assert.Equal(new byte[] { 0x2B, 0x6C, 0x02, 0x00, 0x02, 0x02, 0xAA, 0xBB }, _builder.BuildChunkTransfer(2, new byte[] { 0xAA, 0xBB }));
            Assert.Equal(new byte[] { 0x70, 0x4B, 0x03, 0x00, 0x00, 0x02, 0x12, 0x34 }, _builder.BuildEndTransfer(0x1234));
        }

        [Fact]
        public void ImageChecksumIsFletcher16()
        {
            // By hand: the byte sums of "abcde" end at 495 mod 255 = 240 (0xF0) and the sums of
            // sums at 200 (0xC8), giving 0xC8F0.
            Assert.Equal(0xC8F0, _builder.ComputeImageChecksum(Encoding.ASCII.GetBytes("abcde")));
        }

        [Fact]
        public void ChunkAnswerIsCheckedForLengthTypeChecksumAndResult()
        {
            string error = "";
            Assert.Equal(FW_UPGRADE_RESULT.FW_UPGRADE_RES_OK, Parse(Answer(2, 0), 2, ref error));
            Assert.Equal("", error);

            Assert.Equal(FW_UPGRADE_RESULT.FW_UPGRADE_RES_FLASH_WRITE_ERROR, Parse(Answer(2, 6), 2, ref error));
            Assert.Equal("ANSWER ERROR: FW_UPGRADE_RES_FLASH_WRITE_ERROR", error);

            Assert.Equal(FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_MSG_TYPE_ERROR, Parse(Answer(1, 0), 2, ref error));
            Assert.Equal(FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_UNKNOWN_MSG, Parse(Answer(5, 0), 5, ref error));

            byte[] corrupted = Answer(3, 0);
            // Index 3 is the low checksum byte after "$X", so only the checksum stops matching.
            corrupted[3] ^= 0xFF;
            Assert.Equal(FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_CHECKSUM_ERROR, Parse(corrupted, 3, ref error));

            // A full answer is 9 bytes; both 6 and 10 are rejected although the 1024-byte buffer
            // is zero-padded, so only the length passed in differs.
            Assert.Equal(FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_LENGTH_ERROR, Parse(Answer(2, 0).Take(6).ToArray(), 2, ref error));
            Assert.Equal(FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_LENGTH_ERROR, Parse(Answer(2, 0).Concat(new byte[] { 0 }).ToArray(), 2, ref error));
        }

        // "$X" + checksum + type, remaining chunks, length 1, result: the device's answer to a chunk
        internal static byte[] Answer(byte type, byte result)
        {
            byte[] body = { type, 0, 0, 1, result };
            ushort checksum = new UpgradeFwPacketsBuilder().ComputeImageChecksum(body);
            return new byte[] { (byte)'$', (byte)'X', (byte)(checksum >> 8), (byte)checksum }.Concat(body).ToArray();
        }

        private FW_UPGRADE_RESULT Parse(byte[] answer, byte msgType, ref string error)
        {
            byte[] buffer = new byte[1024];
            answer.CopyTo(buffer, 0);
            return _builder.ParseFwChunkResponse(answer.Length, buffer, msgType, ref error);
        }
    }
}
