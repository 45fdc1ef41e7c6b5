// Stand-in for RJCP.SerialPortStream (RJCP.IO.Ports.SerialPortStream), which is not served here.
// Only the members CyleLin's PacketsRouter calls, handing on to .NET's System.IO.Ports.SerialPort.
using System;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// Forwards a few SerialPortStream members to System.IO.Ports.SerialPort.
    /// </summary>
    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPortStream : IDisposable
    {
        private readonly System.IO.Ports.SerialPort _port;

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public SerialPortStream(string port)
        {
            _port = new System.IO.Ports.SerialPort(port);
            _port.DataReceived += (s, e) => DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
        }

        public bool IsOpen { get { return _port.IsOpen; } }

        public int BytesToRead { get { return _port.BytesToRead; } }

        public int ReadTimeout
        {
            get { return _port.ReadTimeout; }
            set { _port.ReadTimeout = value; }
        }

        public int WriteBufferSize
        {
            get { return _port.WriteBufferSize; }
            set { _port.WriteBufferSize = value; }
        }

        // RJCP opens the port without changing its serial settings
        public void OpenDirect()
        {
            // SerialPort.Open applies its own settings (by default 9600 baud, 8N1), unlike RJCP's
            // OpenDirect, which keeps the port's existing ones.
            _port.Open();
        }

        public void Write(string text)
        {
            _port.Write(text);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _port.Write(buffer, offset, count);
        }

        // Like RJCP: 0 when nothing arrived within ReadTimeout
        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return _port.Read(buffer, offset, count);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        public void Flush()
        {
            _port.BaseStream.Flush();
        }

        public void Close()
        {
            _port.Close();
        }

        public void Dispose()
        {
            _port.Dispose();
        }
    }
}
