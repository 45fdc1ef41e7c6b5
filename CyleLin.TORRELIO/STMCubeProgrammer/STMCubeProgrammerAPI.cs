using System;
using System.Collections.Generic;

namespace STMCubeProgrammer
{
    /// <summary>
    /// Represents a data file that has been parsed by the STM32 Cube Programmer.
    /// </summary>
    class DataFileFirmware
    {
        private int type;
        private List<Segment> segments;

        /// <summary>
        /// The type comes from the native file data; segments start empty and are added one by one
        /// in file order.
        /// </summary>
        public DataFileFirmware(int type)
        {
            this.type = type;
            this.segments = new List<Segment>();
        }

        internal void AddSegment(Segment s)
        {
            this.segments.Add(s);
        }

        /// <summary>
        /// Returns the internal list itself, so changes made by the caller show up in this object.
        /// </summary>
        internal List<Segment> GetSegments()
        {
            return segments;
        }

        internal int GetFileType()
        {
            return this.type;
        }
    }

    /// <summary>
    /// Represents a data segment from a data file that has been parsed by STM32CubeProgrammer.
    /// </summary>
    class Segment
    {
        /// <summary>
        /// The segment's raw data
        /// </summary>
        private List<Char> data;

        public Segment()
        {
            this.data = new List<char>();
        }

        internal void SetData(List<Char> data)
        {
            // Keeps the given list by reference; no copy is made.
            this.data = data;
        }

        internal List<Char> GetData()
        {
            return data;
        }
    }

    /// <summary>
    /// Represents information about connected USB device (DFU) rec. by STM32CubeProgrammer
    /// </summary>
    class DeviceInfoConnected
    {
        private string usbIndex;
        private string productId;
        private string serialNumber;
        private int busNumber;
        private uint dfuVersion;

        /// <summary>
        /// The strings are stored as received, possibly padded with NUL characters; each getter
        /// trims them again on every call.
        /// </summary>
        public DeviceInfoConnected(string usbIndex, string productId, string serialNumber, int busNumber, uint dfuVersion)
        {
            this.usbIndex = usbIndex;
            this.productId = productId;
            this.serialNumber = serialNumber;
            this.busNumber = busNumber;
            this.dfuVersion = dfuVersion;
        }
        internal string GetProductId()
        {
            return TrimFromZeroChar(productId);
        }

        internal string GetSerialNumber()
        {
            return TrimFromZeroChar(serialNumber);
        }

        internal string GetUsbIndex()
        {
            return TrimFromZeroChar(usbIndex);
        }

        internal uint GetDFUVer()
        {
            return dfuVersion;
        }

        //ProductId has extra zero-signs in its structure so let's trim it
        private string TrimFromZeroChar(string strToTrim)
        {
            // Null comes back as null. Everything from the first NUL on is dropped: "AB\0\0"
            // becomes "AB", and a string without NUL comes back unchanged.
            if (strToTrim != null)
            {
                int index = strToTrim.IndexOf('\0');
                if (index >= 0)
                {
                    strToTrim = strToTrim.Remove(index);
                }
            }
            return strToTrim;
        }
    }

    /// <summary>
    /// Represents a general information about the device that STM32CubeProgrammer rec. after connection has been established
    /// </summary>
    class DeviceGeneralInfo
    {
        private UInt16 deviceId;
        private int flashSize;
        private string type;
        private string cpu;
        private string name;
        private string series;
        private string description;

        public DeviceGeneralInfo(UInt16 deviceId, int flashSize, string type, string cpu, string series, string description)
        {
            this.deviceId = deviceId;
            this.flashSize = flashSize;
            this.type = type;
            this.cpu = cpu;
            this.series = series;
            this.description = description;
        }
    }
}
