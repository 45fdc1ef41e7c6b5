/*
 * Parses a configuration message into a DalleDexConfig. The pattern captures the header, a 4-char
 * device type, a 3-digit slave count and a run of 3-char slave type codes. ProcessMsg splits the
 * text with that same pattern, converts the numeric fields and cuts the run into a list. A
 * non-matching text or a failed conversion is logged and yields false, and the target object is
 * left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DALVERIA.Talrilix
{
    /// <summary>
    /// CONFIG Header specific format:
    /// <1B><stx><1B><device id_type><5B><deviceCode><4B><additional_body_lung><10B><timestamp><1B><|><4B><Device_Type
    /// ><3B><num_slaves>((<3B><slave_type>)+ |(“0xFF” * 3 =  “254,254,254”)) <XB><etx><CRC>
    /// </summary>
    public class DalleDexParserConfig : DalleDexParserBase
    {
        string _deviceType;
        List<string> _slavesType;

        public string DeviceType
        {
            get { return _deviceType; }
            set { _deviceType = value; }
        }
        public List<string> SlavesType
        {
            get { return _slavesType; }
            set { _slavesType = value; }
        }
        public DalleDexParserConfig() : base()
        {
            InitRegexMsgPattern();
            _deviceType = string.Empty; 

        }
        public DalleDexParserConfig(string receivedMsg) : base(receivedMsg)
        {
            InitRegexMsgPattern();
            _deviceType = string.Empty;
        }
        public override void InitRegexMsgPattern()
        {
            // Group 7 holds all the 3-char codes together; group 8 holds only the last one and is
            // not read. With no end anchor, 1 or 2 leftover chars fall outside the match: "00100"
            // gives group 7 "001".
            this._receivedMsgRegex =
                @"^(\S{17})" +
                @"([0-9]{4})" +
                @"([0-9]{10})?(\|)" +
                @"(\S{4})" +
                @"([0-9]{3})" +
                @"((\S{3})*)";
        }

        //ProcessMessage() check if regex is matching then parses the mesage pointed by REGEX
        public bool ProcessMsg(ref DalleDexConfig rcvdMessageConfig)
        {
            bool retStatus = false;
            try
            {
                if (Regex.Match(_receivedMsgString, _receivedMsgRegex).Success)
                {
                    // Index 0 is the empty prefix; a '|' at index 3 instead of digits means no
                    // timestamp, as in the other parsers.
                    var fields = Regex.Split(_receivedMsgString, _receivedMsgRegex);
                    int i = 1;
                    _deviceIdCode = fields[i++];
                    _bodyLength = Convert.ToInt32(fields[i++]);
                    if (fields[i] != "|")
                        _timeStamp = Convert.ToInt32(fields[i++]);
                    i++;
                    _deviceType = fields[i++];
                    // Taken from the message as sent. The number of entries in _slavesType comes
                    // separately from the code run and is not checked against it.
                    _numOfSlaves = Convert.ToInt32(fields[i++]);
                    _slavesType = new List<string>();
                    // Group 7's length is a multiple of 3, so Substring never runs past the end.
                    // For example, "001002" gives ["001","002"], and an empty run gives an empty
                    // list.
                    for(int j = 0; j < fields[i].Length; j += 3)
                        _slavesType.Add(fields[i].Substring(j, 3));
                    rcvdMessageConfig.DeviceType = _deviceType;
                    rcvdMessageConfig.DeviceIdCode = _deviceIdCode;
                    rcvdMessageConfig.NumOfSlaves = _numOfSlaves;
                    rcvdMessageConfig.BodyLength = _bodyLength;
                    rcvdMessageConfig.TimeStamp = _timeStamp;
                    rcvdMessageConfig.SlavesType = _slavesType;
                    retStatus = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("DalleDexParserConfig ProcessMsg(): " + ex.Message);
            }
            return retStatus;
        }
    }
}
