/*
 * Builds the byte packets of a firmware upgrade transfer and checks the device's answers to them.
 * Each Build method writes a header and payload into a 300-byte buffer and trims the result into
 * _packet. The header holds a 2-byte checksum placeholder, the message type, a 2-byte remaining
 * count and a 1-byte payload length. SetFletcher16ChecksumInBuiltPacket then fills in the first
 * two bytes. ParseFwChunkResponse checks a reply with the same checksum and maps its result byte
 * to FW_UPGRADE_RESULT. No transfer sequence is tracked, and each build overwrites the shared
 * _packet and checksum fields.
 */
using System;
using System.IO;
using System.Text;

namespace UpgradeFwManager
{
    public class UpgradeFwPacketsBuilder
    {
        /// <summary>
        /// ParseFwChunkResponse casts the answer's result byte to this type, where 0 means success,
        /// and sets 100 to 104 itself when the answer fails its own checks. An unlisted byte still
        /// casts and prints as its number.
        /// </summary>
        public enum FW_UPGRADE_RESULT
        {
            FW_UPGRADE_RES_OK = 0,
            FW_UPGRADE_RES_WRONG_STATUS_ERROR = 0x01,
            FW_UPGRADE_RES_CHECKSUM_ERROR = 0x02,
            FW_UPGRADE_RES_FORMAT_ERROR = 0x03,
            FW_UPGRADE_RES_CHUNKS_SEQUENCE_ERROR = 0x04,
            FW_UPGRADE_RES_FLASH_ERASE_ERROR = 0x05,
            FW_UPGRADE_RES_FLASH_WRITE_ERROR = 0x06,
            FW_UPGRADE_RES_FLASH_WRITE_FINAL = 0x07,
            FW_UPGRADE_RES_RESP_NO_INIT = 100,
            FW_UPGRADE_RES_RESP_UNKNOWN_MSG = 101,
            FW_UPGRADE_RES_RESP_CHECKSUM_ERROR = 102,
            FW_UPGRADE_RES_RESP_LENGTH_ERROR = 103,
            FW_UPGRADE_RES_RESP_MSG_TYPE_ERROR = 104
        }

        /// <summary>
        /// Written as the type byte at offset 2 of each packet, and expected back at the same
        /// offset of the answer.
        /// </summary>
        public enum UPGRADE_FW_PACKET_TYPE
        {
            UF_START_TRANSFER = 1,
            UF_CHUNK_TRANSFER = 2,
            UF_END_TRANSFER = 3
        }

        /// <summary>
        /// The MemoryStream wraps a fixed array and can't grow, so writing more than 300 bytes
        /// makes the BinaryWriter throw.
        /// </summary>
        private const UInt16 MAX_PACKET_LEN = 300;

        // Fletcher 16 checksum is computed on each packet
        private byte[] _packet;
        private UInt16 _pktChkSum0;
        private UInt16 _pktChkSum1;

        // Packet data
        private byte _messageType;
        private UInt16 _remainingPackets;
        private byte _payloadLength;            //max 256 bytes


        public UpgradeFwPacketsBuilder()
        {
            _pktChkSum0 = 0; _pktChkSum1 = 0;
            _messageType = 0;
            _remainingPackets = 0;
            _payloadLength = 0;
        }

        /// <summary>
        /// Produces an 8-byte packet. For totalChunks = 1, the bytes after the checksum are 01 00
        /// 00 02 00 01, which gives sums 4 and 13 and a checksum of 0x0D04.
        /// </summary>
        public byte[] BuildStartTransfer(UInt16 totalChunks)
        {
            byte[] localFwPacket = new byte[MAX_PACKET_LEN];

            using (MemoryStream fwStream = new MemoryStream(localFwPacket, 0, localFwPacket.Length)) {
                using (BinaryWriter writer = new BinaryWriter(fwStream)) {

                    _messageType = (byte)UPGRADE_FW_PACKET_TYPE.UF_START_TRANSFER;   //Start transfer
                    _remainingPackets = 0;
                    _payloadLength = 2;                 //Imagelength is uint16_t
                    UInt16 tempCsum = 0;

                    writer.Write(tempCsum);
                    writer.Write(_messageType);
                    // Written without SwapUI16 because the value is zero, which has the same bytes
                    // in either order.
                    writer.Write(_remainingPackets);
                    writer.Write(_payloadLength);
                    // SwapUI16 exchanges the bytes and BinaryWriter then writes little-endian, so
                    // the value goes out high byte first on any host.
                    writer.Write(SwapUI16(totalChunks));


                    // Position equals the number of bytes written, so _packet keeps only the used
                    // part of the buffer.
                    _packet = new byte[fwStream.Position];
                    Array.Copy(localFwPacket, _packet, fwStream.Position);

                    SetFletcher16ChecksumInBuiltPacket();

                } //using 2
            } //using 1

            return _packet;
        }

        /// <summary>
        /// The packet length is 6 plus the payload length, and remainingPackets is sent high byte
        /// first. A null payload throws at payload.Length.
        /// </summary>
        public byte[] BuildChunkTransfer (UInt16 remainingPackets, byte []payload)
        {
            byte[] localFwPacket = new byte[MAX_PACKET_LEN];

            using (MemoryStream fwStream = new MemoryStream(localFwPacket, 0, localFwPacket.Length)) {
                using (BinaryWriter writer = new BinaryWriter(fwStream)) {

                    _messageType = (byte)UPGRADE_FW_PACKET_TYPE.UF_CHUNK_TRANSFER;   //Chunk transfer
                    _remainingPackets = remainingPackets;
                    // The length byte is exact only for payloads of 0 to 255 bytes, and the whole
                    // packet must also fit in MAX_PACKET_LEN.
                    _payloadLength = (byte)payload.Length;

                    UInt16 tempCsum = 0;

                    writer.Write(tempCsum);
                    writer.Write(_messageType);
                    writer.Write(SwapUI16(_remainingPackets));
                    writer.Write(_payloadLength);
                    writer.Write(payload);

                    _packet = new byte[fwStream.Position];
                    Array.Copy(localFwPacket, _packet, fwStream.Position);

                    SetFletcher16ChecksumInBuiltPacket();

                } //using 2
            } //using 1

            return _packet;
        }

        public byte[] BuildEndTransfer(UInt16 imageChecksum)
        {
            byte[] localFwPacket = new byte[MAX_PACKET_LEN];

            using (MemoryStream fwStream = new MemoryStream(localFwPacket, 0, localFwPacket.Length)) {
                using (BinaryWriter writer = new BinaryWriter(fwStream)) {

                    _messageType = (byte)UPGRADE_FW_PACKET_TYPE.UF_END_TRANSFER;   //End transfer
                    _remainingPackets = 0;
                    _payloadLength = 2;
 
                    UInt16 tempCsum = 0;

                    writer.Write(tempCsum);
                    writer.Write(_messageType);
                    writer.Write(SwapUI16(_remainingPackets));
                    writer.Write(_payloadLength);
                    writer.Write(SwapUI16(imageChecksum));

                    _packet = new byte[fwStream.Position];
                    Array.Copy(localFwPacket, _packet, fwStream.Position);

                    SetFletcher16ChecksumInBuiltPacket();

                } //using 2
            } //using 1

            return _packet;
        }

        /// <summary>
        /// Applies the packet checksum over every byte of image. An empty array returns 0 and a
        /// null one throws.
        /// </summary>
        public UInt16 ComputeImageChecksum(byte[] image)
        {
            UInt16 chkSum0 = 0;
            UInt16 chkSum1 = 0;

            for (int i = 0; i < image.Length; i++) {
                UpdateFletcher16Checksum(image[i], ref chkSum0, ref chkSum1);
            }

            return FinalizeFletcher16Checksum(ref chkSum0, ref chkSum1);
        }

        /// <summary>
        /// Returns num with its two bytes exchanged, so 0x1234 becomes 0x3412. The host-order read
        /// and write cancel out, so the result is the same on any host.
        /// </summary>
        public UInt16 SwapUI16(UInt16 num)
        {
            Byte[] bytes = BitConverter.GetBytes(num);
            Array.Reverse(bytes);
            return (BitConverter.ToUInt16(bytes, 0));
        }

        /// <summary>
        /// Covers bytes 2 through the end, skipping the checksum slot itself. On a little-endian
        /// host, the reversed bytes put the second sum in byte 0.
        /// </summary>
        private void SetFletcher16ChecksumInBuiltPacket()
        {
            _pktChkSum0 = 0; _pktChkSum1 = 0;
            UInt16 finalChkSum = 0;

            for (UInt16 i = 2; i < _packet.Length; i++) {
                UpdateFletcher16Checksum(_packet[i], ref _pktChkSum0, ref _pktChkSum1);
            }
            finalChkSum = FinalizeFletcher16Checksum(ref _pktChkSum0, ref _pktChkSum1);

            if (_packet.Length >= 2) {
                byte[] chksumLSBF = System.BitConverter.GetBytes(finalChkSum);
                Array.Reverse(chksumLSBF);

                _packet[0] = chksumLSBF[0];
                _packet[1] = chksumLSBF[1];
            }
        }

        /// <summary>
        /// Adds the byte to the first sum, then adds the new first sum to the second, masking both
        /// to 16 bits. Modulo 255 is applied only once, in FinalizeFletcher16Checksum.
        /// </summary>
        private void UpdateFletcher16Checksum(byte newByte, ref UInt16 chkSum0, ref UInt16 chkSum1)
        {
            try {
                int tempSum;

                tempSum = chkSum0 + (newByte);
                tempSum &= 0xFFFF;
                chkSum0 = (UInt16)tempSum;

                tempSum = chkSum1 + chkSum0;
                tempSum &= 0xFFFF;
                chkSum1 = (UInt16)tempSum;
            } catch (Exception ex) {

            }
        }

        /// <summary>
        /// Reduces both sums modulo 255 and packs the second sum as the high byte and the first as
        /// the low byte. The ref arguments are left holding the reduced values.
        /// </summary>
        private UInt16 FinalizeFletcher16Checksum(ref UInt16 chkSum0, ref UInt16 chkSum1)
        {
            UInt16 retVal = 0;

            try {
                chkSum0 = Convert.ToUInt16(chkSum0 % (0xFF));
                chkSum1 = Convert.ToUInt16(chkSum1 % (0xFF));
                retVal = Convert.ToUInt16(chkSum1 << 8 | chkSum0);
            } catch (Exception ex) {
            }

            return retVal;
        }

        /// <summary>
        /// Skips two leading bytes and expects a 7-byte answer: a checksum, the type byte at answer
        /// offset 2, and the result byte last. Answer bytes 3 to 5 are not read. logError is
        /// written only on failure, so on success it keeps the caller's value.
        /// </summary>
        public FW_UPGRADE_RESULT ParseFwChunkResponse (int bytesRead, byte []readMessage, byte msgType, ref string logError)
        {
            FW_UPGRADE_RESULT retVal = FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_NO_INIT;

            int answerLength = bytesRead - 2;
            // Rejects a null buffer, fewer than 3 answer bytes (needed to read the type) and a
            // count larger than the buffer, before any index can go out of range.
            if (readMessage == null || answerLength < 3 || bytesRead > readMessage.Length) {
                retVal = FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_LENGTH_ERROR;
                logError = string.Format("ANSWER WRONG LENGTH: detected={0}, expected={1}", answerLength, (7));
                return retVal;
            }

            byte[] answerBytesLSBF = new byte[answerLength];
            Array.Copy(readMessage, 2, answerBytesLSBF, 0, answerLength);

            // Controllo se pacchetto risposta ha il msg type corretto
            if (answerBytesLSBF[2] == msgType) {
                // The type check runs before this length check, so an answer of the wrong type
                // reports a type error whatever its length.
                if (answerLength == 7) {
                    byte[] checksumBytes = new byte[5];
                    // The checksum covers answer bytes 2 to 6, the same span a built packet's
                    // checksum covers.
                    Array.Copy(answerBytesLSBF, 2, checksumBytes, 0, 5);
                    UInt16 chkSum = ComputeImageChecksum(checksumBytes);
                    UInt16 answerChkSum = SwapUI16(BitConverter.ToUInt16(answerBytesLSBF, 0));

                    if (chkSum == answerChkSum) {
                        byte answerRes = answerBytesLSBF[answerLength - 1];
                        byte answerCode = answerBytesLSBF[2];
                        // answerCode equals msgType here, so the default branch is reached only
                        // when the caller passed a msgType outside 1 to 3.
                        switch (answerCode) {
                            case (byte)(UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_START_TRANSFER):
                            case (byte)(UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_CHUNK_TRANSFER):
                            case (byte)(UpgradeFwPacketsBuilder.UPGRADE_FW_PACKET_TYPE.UF_END_TRANSFER):
                                retVal = (UpgradeFwPacketsBuilder.FW_UPGRADE_RESULT)answerRes;
                                if (retVal != FW_UPGRADE_RESULT.FW_UPGRADE_RES_OK) {
                                    logError = "ANSWER ERROR: " + retVal.ToString();
                                }
                                break;
                            default:
                                retVal = FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_UNKNOWN_MSG;
                                logError = string.Format("ANSWER UNKNOWN MSG TYPE {0}", (answerBytesLSBF[2]));
                                break;
                        }

                    } else {
                        retVal = FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_CHECKSUM_ERROR;
                        logError = string.Format("ANSWER WRONG CHECKSUM: calcolated=0x{0:X4}, read=0x{1:X4}", chkSum,answerChkSum);
                    }
                } else {
                    retVal = FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_LENGTH_ERROR;
                    logError = string.Format("ANSWER WRONG LENGTH: detected={0}, expected={1}", answerLength, (7));
                }

            } else {
                retVal = FW_UPGRADE_RESULT.FW_UPGRADE_RES_RESP_MSG_TYPE_ERROR;
                logError = string.Format("ANSWER WRONG MSG TYPE {0}",answerBytesLSBF[2]);
            }

            return retVal;
        }
    }
}
