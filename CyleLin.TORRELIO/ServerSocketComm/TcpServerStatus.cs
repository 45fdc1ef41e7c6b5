/*
 * Holds the listener's on/off flag, a client count, and a WPF brush and tooltip. Each property
 * calls Notifier's OnPropertyChanged with its own name after storing the value, even when the
 * value is unchanged.
 */
using EthernetConfig;
using System.Windows.Media;

namespace ServerSocketComm
{
    public class TcpServerStatus : Notifier
    {
        private bool statusListener;
        private int clientsCounter;

        /// <summary>
        /// Brush and ToolTip are set independently of StatusListener, and nothing here derives one
        /// from the other.
        /// </summary>
        private SolidColorBrush brush;
        private string tooltip;

        public bool StatusListener
        {
            get {
                return this.statusListener;
            }
            set {
                this.statusListener = value;
                OnPropertyChanged("StatusListener");
            }
        }

        public SolidColorBrush Brush
        {
            get {
                return this.brush;
            }
            set {
                this.brush = value;
                OnPropertyChanged("Brush");
            }
        }

        public string ToolTip
        {
            get {
                return this.tooltip;
            }
            set {
                this.tooltip = value;
                OnPropertyChanged("ToolTip");
            }
        }


        public int ClientsCounter
        {
            get {
                return this.clientsCounter;
            }
            set {
                this.clientsCounter = value;
                OnPropertyChanged("ClientsCounter");
            }
        }
    }
}
