/*
 * Supplies the USB transport through a PacketsRouter. It fixes the chunk size at 56 bytes,
 * overriding any size chosen earlier.
 */
using FenriRio.Core.Logging;

namespace CyleLin.UpgradeFw
{
    public class UpgradeFwTransferUsb : UpgradeFwTransferTemplate
    {
        PacketsRouter _pr;

        public UpgradeFwTransferUsb(PacketsRouter pr, NLogLogger logger):base(logger)
        {
            _pr = pr;
        }

        protected override void InitTransfer()
        {
            // Unconditional, unlike the base version, so a size set by SetChunkSizeModulo32 is
            // overwritten.
            _chunkLen = CHUNK_LEN_USB;
        }

        protected override bool SendReceiveFwChunk(byte[] chunk, int remainingChunks)
        {
            return _pr.SendReceiveFwChunk(chunk, remainingChunks);
        }
    }
}
