namespace NetIdentConfiguration
{
    /// <summary>
    /// A NetIdent reply (identify reply or set address reply) received from a device:
    /// dData holds the decoded fields, dStruct the raw bytes the device sent for the fields that identify it
    /// in a following set address request.
    /// </summary>
    public class cNetIdentStruct
    {
        public cNetIdentData dData = new cNetIdentData();
        public cNetIdentRawStruct dStruct = new cNetIdentRawStruct();
    }

    public class cNetIdentData
    {
        // "HINI" for a NetIdent packet
        public string MagicCookie;
        // validity of the fields: 0x01 name, 0x02 device type, 0x04 serial number, 0x08 Ethernet address, 0x10 IP address
        public uint Flags;
        public string DevIpAddress;
        public string DevEthAddress;
        public uint SerialNumber;
        public uint DevType;
        public string DevName;
    }

    /// <summary>
    /// The arrays are filled by GetField with exactly 6, 4 and 4 bytes, zero padded if the reply
    /// was short, so they can be passed back unchanged in a set address request.
    /// </summary>
    public class cNetIdentRawStruct
    {
        public byte[] D_ethernetAddress;
        public byte[] D_serialNumber;
        public byte[] D_deviceType;
    }
}
