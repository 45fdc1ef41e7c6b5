using System.Windows.Media;

namespace ServerSocketComm
{
    /// <summary>
    /// TcpServer's status for the UI (listener led, tooltip, connected clients counter): WPF part of TcpServer
    /// </summary>
    public partial class TcpServer
    {
        public TcpServerStatus Status { get; } = new TcpServerStatus();

        /// <summary>
        /// Partial method: without this file, the compiler drops the calls in TcpServer. It runs on
        /// the caller's thread, not through RunOnUiThread.
        /// </summary>
        partial void UpdateListenerStatus(bool listening)
        {
            Status.StatusListener = listening;
            Status.Brush = listening ? Brushes.LightGreen : Brushes.Red;
            Status.ToolTip = listening ? "TCP Server: OK" : "TCP Server: ERROR";
        }

        partial void UpdateClientsCounter(int clientsCounter)
        {
            Status.ClientsCounter = clientsCounter;
        }
    }
}
