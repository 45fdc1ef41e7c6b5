using System.ComponentModel;

namespace EthernetConfig
{
    /// <summary>
    /// Base of the items shown in the Ethernet configuration window (UdpDevice, TcpDevice, TcpServerStatus, CAdapters):
    /// raises PropertyChanged so that the bound controls follow the changes.
    /// </summary>
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional reads the event once, so with no subscribers (or one just
            // removed) nothing is raised and nothing throws.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
