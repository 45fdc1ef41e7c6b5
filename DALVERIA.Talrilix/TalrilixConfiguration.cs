/*
 * Plain data holder for a device configuration. It carries the header values plus the device type,
 * slave count and slave type codes, each behind a get/set property that does no checking.
 */
using DALVERIA.Engine;
using DALVERIA.Engine.Communication;
using FenriRio.Core.Logging;

namespace DALVERIA.Talrilix
{
    public class TalrilixConfiguration{
        string _deviceIdCode;
        int _bodyLength;
        int _timeStamp;
        int _numOfSlaves;
        string _deviceType;
        string[] _slavesType;

        public string DeviceIdCode
        {
            get { return _deviceIdCode; }
            set { _deviceIdCode = value; }
        }
        public int BodyLength
        {
            get { return _bodyLength; }
            set { _bodyLength = value; }
        }
        public int TimeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }
        public int NumOfSlaves
        {
            get { return _numOfSlaves; }
            set { _numOfSlaves = value; }
        }
        public string DeviceType
        {
            get { return _deviceType; }
            set { _deviceType = value; }
        }
        /// <summary>
        /// An array here, while the configuration parser builds a List. NumOfSlaves is stored
        /// separately and not derived from this array.
        /// </summary>
        public string[] SlavesType
        {
            get { return _slavesType; }
            set { _slavesType = value; }
        }
    }
}
