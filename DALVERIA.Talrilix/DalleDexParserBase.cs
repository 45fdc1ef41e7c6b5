/*
 * Shared state and setup for the message parsers. It holds the received text, the regex a subclass
 * installs and the header values that each subclass's ProcessMsg fills in. Each subclass
 * constructor first runs one of these base constructors, which set the text and clear the other
 * fields. It then calls InitRegexMsgPattern before ProcessMsg matches _receivedMsgString against
 * _receivedMsgRegex.
 */
using FenriRio.Core.Logging;

namespace DALVERIA.Talrilix
{
    /// <summary>
    /// Messages's common format: 
    /// 1 byte <STX><1byte><Device Id code><5bytes><4bytes><10bytes><1byte|><5bytes>[bodyLength]<etx><crc16>
    /// </summary>
    public class DalleDexParserBase
    {
        protected NLogLogger _log;
        protected string _receivedMsgString;
        protected string _receivedMsgRegex;
        protected string _deviceIdCode;
        /// <summary>
        /// Header values parsed from a message. They stay at 0 or empty until a subclass's
        /// ProcessMsg succeeds, and _timeStamp keeps its previous value when a message carries no
        /// timestamp.
        /// </summary>
        protected int _bodyLength;
        protected int _timeStamp;
        protected int _numOfSlaves;
        public string ReceivedMsgString
        {
            get { return _receivedMsgString; }
            set { _receivedMsgString = value; }
        }
        public int NumOfSlaves
        {
            get { return _numOfSlaves; }
            set { _numOfSlaves = value; }
        }
        public string DeviceIdCode
        {
            get { return _deviceIdCode; }
            set { _deviceIdCode = value; }
        }
        public int TimeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }

        /// <summary>
        /// Clears the regex and the header fields but not _receivedMsgString, so both constructors
        /// can set the message text first and keep it.
        /// </summary>
        void InitFields()
        {
            _receivedMsgRegex = string.Empty;
            _deviceIdCode = string.Empty;
            _bodyLength = 0;
            _timeStamp = 0;
            _numOfSlaves = 0;
        }

        public DalleDexParserBase() 
        {
            _receivedMsgString = string.Empty;
            _timeStamp = 0;
            InitFields();
            // Each parser instance creates its own logger and writes two blank lines and a
            // separator to it.
            _log = new NLogLogger("processor");
            _log.Debug("");
            _log.Debug("");
            _log.Debug("---------------------------------------------------------------------------------------");
        }

        public DalleDexParserBase(string receivedMsg)
        {
            _receivedMsgString = receivedMsg;
            _timeStamp = 0;
            InitFields();
            _log = new NLogLogger("processor");
            _log.Debug("");
            _log.Debug("");
            _log.Debug("---------------------------------------------------------------------------------------");
        }

        /// <summary>
        /// The base leaves _receivedMsgRegex as InitFields set it; subclasses override this to
        /// install their pattern.
        /// </summary>
        public virtual void InitRegexMsgPattern()
        {
        }
    }
}
