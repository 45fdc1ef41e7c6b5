/*
 * Opens a pseudo-terminal pair through libc and keeps the master side as a FileStream, while the
 * program under test opens the slave side by PortName. A background thread appends everything the
 * program writes to _received and wakes any waiters. TryTake and WaitForFrame take frames off that
 * buffer through the shared _consumed offset, so a frame taken by one is gone for the other.
 * Dispose closes the master, which ends the read thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace CyleLin.Tests
{
    // Plays the USB board: the master side of a Linux pseudo terminal, whose slave side
    // (PortName, /dev/pts/N) the program opens as its virtual COM port.
    internal sealed class PtyDevice : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);

        /// <summary>
        /// Flag values as Linux defines them: open read-write, and do not make the terminal the
        /// process's controlling terminal.
        /// </summary>
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        private readonly FileStream _master;
        private readonly MemoryStream _received = new MemoryStream();
        private int _consumed;

        public string PortName { get; }

        // called on every byte block the program writes; may answer through Write
        public Action<PtyDevice> OnReceived { get; set; }

        public PtyDevice()
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            // The slave side can be opened only after grantpt and unlockpt succeed; the check
            // stops at the first failure and reports its errno.
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("pseudo terminal not available: " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(fd));
            // The handle owns fd, so disposing the stream closes it; a buffer size of 1 turns off
            // FileStream buffering.
            _master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = _master.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (_received)
                    {
                        _received.Write(buffer, 0, n);
                        // PulseAll wakes WaitForFrame, which waits on the same object. OnReceived
                        // runs after the lock is released and may call TryTake, which takes the
                        // lock again.
                        Monitor.PulseAll(_received);
                    }
                    OnReceived?.Invoke(this);
                }
            }
            catch (Exception) { }   // closed
        }

        public void Write(byte[] data)
        {
            _master.Write(data, 0, data.Length);
            _master.Flush();
        }

        public void Write(string text)
        {
            Write(Encoding.GetEncoding(437).GetBytes(text));
        }

        // Takes the next n bytes the program wrote, if they are there
        public byte[] TryTake(Func<byte[], int> frameLength)
        {
            lock (_received)
            {
                // The stream keeps every byte ever received, and _consumed marks how many have
                // been handed out. With the '#' rule, pending "ab#cd" gives 3 and returns "ab#",
                // leaving "cd"; with no '#', IndexOf gives -1 + 1 = 0 and the result is null.
                byte[] pending = _received.ToArray()[_consumed..];
                int n = pending.Length == 0 ? 0 : frameLength(pending);
                if (n <= 0)
                    return null;
                _consumed += n;
                return pending[..n];
            }
        }

        // Waits for the next ASCII frame ending with '#'
        public string WaitForFrame(int timeoutMs = 5000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_received)
            {
                while (true)
                {
                    byte[] frame = TryTake(p => Array.IndexOf(p, (byte)'#') + 1);
                    if (frame != null)
                        return Encoding.ASCII.GetString(frame);
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return null;
                    // Monitor.Wait releases the lock until a PulseAll or the end of the remaining
                    // time, then the loop tries again.
                    Monitor.Wait(_received, left);
                }
            }
        }

        public void Dispose()
        {
            _master.Dispose();
        }
    }
}
