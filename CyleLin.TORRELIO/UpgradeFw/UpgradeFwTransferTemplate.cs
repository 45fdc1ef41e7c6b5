/*
 * Sends a firmware file as numbered packets, and subclasses supply only the send-and-acknowledge
 * step and the chunk size. On a worker task, the chunk length is set, the file is read once for
 * its checksum, and it is then read again in chunks. The first packet is a start command with the
 * chunk count, then the data chunks, each retried on failure, then an end command carrying the
 * checksum. Progress events follow each acknowledged chunk, and the awaited result is true only if
 * every step succeeded.
 */
using FenriRio.Core.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CyleLin.UpgradeFw
{
    /// <summary>
    /// Carries the total chunk count and how many chunks have been acknowledged so far.
    /// </summary>
    public class UiProgressEventArgs
    {
        public long TotalChunks { get; set; }
        public long CurrentChunk { get; set; }
    }

    public abstract class UpgradeFwTransferTemplate
    {
        /// <summary>
        /// The retry counter runs from 1 to this value, so a failing chunk is sent at most five
        /// times before the transfer gives up.
        /// </summary>
        const byte MAX_CHUNK_SEND_RETRY = 5;

        // 200 bytes
        protected const ushort CHUNK_LEN_TCP_DEFAULT = 200;
        // 56 bytes
        protected const ushort CHUNK_LEN_USB = 56;
        // 256 bytes
        protected const ushort CHUNK_LEN_TCP_MOD_32 = 256;

        /// <summary>
        /// Created in ComputeImageChecksum and reused by SendImage, so the checksum step must run
        /// first.
        /// </summary>
        UpgradeFwManager.UpgradeFwPacketsBuilder _upFwBuilder;
        ushort _imageChecksum = 0;
        bool _transfResult;
        NLogLogger _log;

        public delegate void UiProgressEventHandler(object sender, UiProgressEventArgs e);
        public event UiProgressEventHandler UpdateUIFwProgress;

        /// <summary>
        /// Zero means no size was chosen, and InitTransfer then applies the 200-byte default. The
        /// USB subclass always overwrites this value with 56.
        /// </summary>
        protected ushort _chunkLen = 0;

        public UpgradeFwTransferTemplate(NLogLogger logger)
        {
            _log = logger;
        }

        public virtual void SetChunkSizeModulo32()
        {
            // To take effect, this must be called before TransferFirmwareAsync, because
            // InitTransfer only fills the length when it is still zero.
            _chunkLen = CHUNK_LEN_TCP_MOD_32;
        }

        protected virtual void UpdateProgressEvent(long totalChunks, long currentChunk)
        {
            // Raised on the worker thread running the transfer, so handlers that touch the UI must
            // marshal to its dispatcher.
            UpdateUIFwProgress?.Invoke(this, new UiProgressEventArgs { TotalChunks = totalChunks, CurrentChunk = currentChunk });
        }

        public async Task<bool> TransferFirmwareAsync(string filePath)
        {
            // Reset so that a failure in this run is not hidden by an earlier run's success.
            _transfResult = false;

            await Task.Factory.StartNew(() =>
            {
                // The steps run on a worker thread so the caller's thread is not blocked. An
                // exception, such as a missing file, is rethrown by the await.
                InitTransfer();
                ComputeImageChecksum(filePath);
                SendImage(filePath);
            });

            await Task.Delay(200); // Just a little delay to allow the GUI to update the progess bar.

            return _transfResult;
        }

        protected virtual void InitTransfer()
        {
            if (_chunkLen == 0)
                _chunkLen = CHUNK_LEN_TCP_DEFAULT;
        }

        /// <summary>
        /// Must return true only when the packet was delivered and acknowledged; false triggers a
        /// retry for data chunks, or an abort for the start and end commands.
        /// </summary>
        protected abstract bool SendReceiveFwChunk(byte[] chunk, int remainingChunks);

        /// <summary>
        /// Compute checksum : sum of all bytes of the image
        /// The checksum is then sent to the system at the end of transmission
        /// </summary>
        /// <param name="filePath"></param>
        private void ComputeImageChecksum(string filePath)
        {
            _imageChecksum = 0;
            _upFwBuilder = new UpgradeFwManager.UpgradeFwPacketsBuilder();

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                // The whole image is read into memory at once to compute the checksum.
                byte[] chunk = br.ReadBytes((Int32)fs.Length);
                _imageChecksum = _upFwBuilder.ComputeImageChecksum(chunk);

                _log.Info(string.Format("IMAGE CKSUM: 0x{0:X4}", _imageChecksum));
            }
        }

        private void SendImage(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                // One buffer is reused for every read; short reads are handled below.
                byte[] chunk = new byte[_chunkLen];
                int n;
                long totBytes = 0;
                int totChunks = 0;
                long fLength = fs.Length;
                // Rounds up: 1000 bytes at 200 per chunk gives 5 chunks, while 1001 bytes gives 6,
                // the last holding 1 byte.
                long chunkCalc = fLength / _chunkLen;
                if (fLength % _chunkLen != 0)
                    chunkCalc++;
                ushort chunksLeft = (ushort)chunkCalc;
                ushort sendRetry = 0;

                _log.Debug(string.Format("File Size={0} (0x{1:X8}), Total Chunks={2}", fLength, fLength, chunkCalc));

                //Send Start Transfer Command
                byte[] cmd = _upFwBuilder.BuildStartTransfer(chunksLeft);
                // The start command announces the chunk count and gets no retries; if it fails,
                // the transfer ends with a false result.
                if (!SendReceiveFwChunk(cmd, chunksLeft))
                    return;

                while ((n = br.Read(chunk, 0, chunk.Length)) > 0)
                {

                    totBytes += n;
                    totChunks++;

                    //NOTE: Subtract and not Add because it is descending
                    chunksLeft = (ushort)(chunksLeft - 1);

                    if (n < _chunkLen)
                    {
                        // A short read is copied into an exact-size array, so bytes left in the
                        // buffer from the previous chunk are not sent.
                        byte[] smallChunk = new byte[n];
                        Array.Copy(chunk, smallChunk, n);
                        cmd = _upFwBuilder.BuildChunkTransfer(chunksLeft, smallChunk);
                    }
                    else
                        cmd = _upFwBuilder.BuildChunkTransfer(chunksLeft, chunk);

                    // Each new chunk starts its own count of attempts, with a 200 ms pause after
                    // each failure.
                    sendRetry = 1;
                    while (sendRetry <= MAX_CHUNK_SEND_RETRY)
                    {
                        if (SendReceiveFwChunk(cmd, chunksLeft))
                            break;

                        _log.Info(string.Format("Send Error, Chunk Nr={0}, Retry Nr={1}", chunksLeft, sendRetry));
                        sendRetry++;
                        System.Threading.Thread.Sleep(200);
                    }

                    //exit if MAX retries were reached
                    if (sendRetry > MAX_CHUNK_SEND_RETRY)
                        return;

                    // Reports acknowledged chunks: with 5 in total, the first chunk reports 1 and
                    // the last reports 5.
                    UpdateProgressEvent(chunkCalc, chunkCalc - chunksLeft);
                }

                // send the last cmd: end transfer
                cmd = _upFwBuilder.BuildEndTransfer(_imageChecksum);
                // After the loop chunksLeft is 0, and the end command carries the checksum
                // computed at the start.
                if (!SendReceiveFwChunk(cmd, chunksLeft))
                    return;

                // Reached only when start, every chunk and end were all acknowledged.
                _transfResult = true;
                _log.Debug(string.Format("File {0} transferred! Read Bytes={1}, Read Chunks={2}", Path.GetFileName(filePath), totBytes, totChunks));
            }
        }
    }

}
