/*
 * Data types: FieldbusDevice holds text fields with placeholder defaults and raw byte arrays
 * visible only inside the assembly. UdpDevice raises a change notification through its Notifier
 * base on every property set. DriveCommands gives its Command when converted to text.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace EthernetConfig
{
    public class FieldbusDevice
    {
        /// <summary>
        /// Each "defN" value is what the field holds until it is assigned.
        /// </summary>
        public string MacAddress { get; set; } = "def1";
        public string DeviceType { get; set; } = "def2";
        public string DeviceName { get; set; } = "def3";
        public string IpAddress { get; set; } = "def4";
        public string Protocol { get; set; } = "def5";
        internal byte[] NetIdentEthernetAddress { get; set; }
        internal byte[] NetIdentSerialNumber { get; set; }
        internal byte[] NetIdentDeviceType { get; set; }
    }

    /// <summary>
    /// Every setter notifies even when the value does not change. The names passed are string
    /// literals, so renaming a property means updating its string to match.
    /// </summary>
    public class UdpDevice : Notifier
    {
        private string ipaddress;
        private string dalveriaipaddress;
        private string dalveriaport;
        private string ackreceived;
        private DateTime lastmsgreceived;

        public string IpAddress
        {
            set
            {
                ipaddress = value;
                OnPropertyChanged("IpAddress");
            }
            get
            {
                return ipaddress;
            }
        }
        public string DalveriaIpAddress
        {
            set
            {
                dalveriaipaddress = value;
                OnPropertyChanged("DalveriaIpAddress");
            }
            get
            {
                return dalveriaipaddress;
            }
        }
        public string DalveriaPort
        {
            set
            {
                dalveriaport = value;
                OnPropertyChanged("DalveriaPort");
            }
            get
            {
                return dalveriaport;
            }
        }
        public string AckReceived
        {
            set
            {
                ackreceived = value;
                OnPropertyChanged("AckReceived");
            }
            get
            {
                return ackreceived;
            }
        }
        public DateTime LastMsgReceived
        {
            set
            {
                lastmsgreceived = value;
                OnPropertyChanged("LastMsgReceived");
            }
            get
            {
                return lastmsgreceived;
            }
        }
    }

    public class DriveCommands
    {
        public string Command { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Returning Command means anything that displays this object through ToString shows the
        /// command code instead of the type name.
        /// </summary>
        public override string ToString()
        {
            return Command;
        }
    }
}
