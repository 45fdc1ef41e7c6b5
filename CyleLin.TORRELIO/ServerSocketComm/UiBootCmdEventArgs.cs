/*
 * Carries a serial number and a boot loader activation flag as plain auto-properties, without
 * change notification.
 */
namespace ServerSocketComm
{
    public class UiBootCmdEventArgs
    {
        public UiBootCmdEventArgs() {
        }

        public bool BootLoaderActivation
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }
    }
}
