/*
 * Holds the last known state of one networked device in string fields plus an IPEndPoint. Each
 * property's setter stores the value and then calls OnPropertyChanged from Notifier with that
 * property's name. Setters don't compare the old and new values, so assigning the same value still
 * makes the call. No setter checks its input, and null is stored as given.
 */
using EthernetConfig;
using System.Net;

namespace ServerSocketComm
{
    public class TcpDevice : Notifier
    {
        private string fwVersion;
        private string serialNumber;
        /// <summary>
        /// EndPoint and IpAddress are stored separately, and setting one does not update the other,
        /// so callers must keep them consistent.
        /// </summary>
        private IPEndPoint endpoint;
        private string cmdAnswer;
        /// <summary>
        /// The answer time is kept as text rather than a DateTime, in whatever format the caller
        /// supplies.
        /// </summary>
        private string timeOfAnswer;
        private string fwUpgradeResult;
        private string ipAddress;
        private string bootLoaderActivation;

        public string FwVersion
        {
            get {
                return this.fwVersion;
            }
            set {
                this.fwVersion = value;
                // Each setter passes its own property name as a literal, so renaming a property
                // means changing the matching string too.
                OnPropertyChanged("FwVersion");
            }
        }

        public string SerialNumber
        {
            get {
                return this.serialNumber;
            }
            set {
                this.serialNumber = value;
                OnPropertyChanged("SerialNumber");
            }
        }

        public IPEndPoint EndPoint
        {
            get {
                return this.endpoint;
            }
            set {
                this.endpoint = value;
                OnPropertyChanged("EndPoint");
            }
        }

        public string IpAddress
        {
            get {
                return this.ipAddress;
            }
            set {
                this.ipAddress = value;
                OnPropertyChanged("IpAddress");
            }
        }

        public string CmdAnswer
        {
            get {
                return this.cmdAnswer;
            }
            set {
                this.cmdAnswer = value;
                OnPropertyChanged("CmdAnswer");
            }
        }

        public string TimeOfAnswer
        {
            get {
                return this.timeOfAnswer;
            }
            set {
                this.timeOfAnswer = value;
                OnPropertyChanged("TimeOfAnswer");
            }
        }

        public string FwUpgradeResult
        {
            get {
                return this.fwUpgradeResult;
            }
            set {
                this.fwUpgradeResult = value;
                OnPropertyChanged("FwUpgradeResult");
            }
        }

        public string BootLoaderActivation
        {
            get {
                return this.bootLoaderActivation;
            }
            set {
                this.bootLoaderActivation = value;
                OnPropertyChanged("BootLoaderActivation");
            }
        }
    }
}
