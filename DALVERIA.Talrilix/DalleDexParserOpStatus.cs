/*
 * Parses an operating-status message. After the common header comes a two-hex-digit diagnostic
 * byte, then zero or more slave blocks, each prefixed by '|'. Each block holds a 3-digit slave id,
 * a macro-status digit, a status digit and 2 to 16 hex characters of alarms. ProcessMsg captures
 * all the blocks as one string, splits it on '|' and fills one SlaveStatus per block. It then
 * copies everything into the caller's DalleDexOpStatus; failures are logged and return false.
 */
using System;
using System.Text.RegularExpressions;

namespace DALVERIA.Talrilix
{
    /// <summary>
    /// OP_STATUS Header specific format:
    /// <1B><stx><1B><device id_type><5B><deviceCode><4B><additional_body_lung><10B><timestamp><1B><|><2B><Diagnostic
    /// Byte>(|<3B><Slave Id>|<1B><Op Macro Status>|<1B><Op Status>|<8B><8 slave alarms page>)* <XB><etx><CRC>
    /// </summary>
    public class DalleDexParserOpStatus : DalleDexParserBase
    {
        string _diagnosticByte;
        string[] _slaveStatusStrings;
        SlaveStatus[] _slavesStatus;

        public DalleDexParserOpStatus() : base()
        {
            InitRegexMsgPattern();
            // Diagnostic value kept until a message is parsed.
            _diagnosticByte = "00";
        }

        public DalleDexParserOpStatus(string receivedMsg) : base(receivedMsg)
        {
            InitRegexMsgPattern();
            _diagnosticByte = "00";
        }

        public override void InitRegexMsgPattern()
        {
            // Group 6 spans every slave block; groups 7 and 8 hold only the last block's
            // repetition and hex pair and are not read. Text after the last block that fits the
            // pattern falls outside the match and is ignored.
            this._receivedMsgRegex =
                @"^(\S{17})" +
                @"([0-9]{4})" +
                @"([0-9]{10})?(\|)" +
                @"([a-fA-F0-9]{2})" +
                @"((\|" +
                @"[0-9]{3}" +
                @"[0-9]{1}" +
                @"[0-9]{1}" +
                @"([a-fA-F0-9]{2}){1,8})*)";
        }

        //ProcessMessage() check if regex is matching then parses the mesage pointed by REGEX
        public bool ProcessMsg(ref DalleDexOpStatus rcvdMessageOpStatus)
        {
            bool retStatus = false;
            try
            {
                if (Regex.Match(_receivedMsgString, _receivedMsgRegex).Success)
                {
                    var fields = Regex.Split(_receivedMsgString, _receivedMsgRegex);
                    int i = 1;
                    _deviceIdCode = fields[i++];
                    // Reset at the start, so a parse that throws before the count is set leaves 0
                    // rather than an earlier message's count.
                    _numOfSlaves = 0;
                    _bodyLength = Convert.ToInt32(fields[i++]);
                    if (fields[i] != "|")
                        _timeStamp = Convert.ToInt32(fields[i++]);
                    i++;
                    _diagnosticByte = fields[i++];
                    // Group 6 starts with '|', so element 0 is empty and the blocks begin at index
                    // 1. An empty group gives a single empty element, hence zero slaves.
                    _slaveStatusStrings = fields[i].Split('|');
                    _slavesStatus = new SlaveStatus[_slaveStatusStrings.Length - 1];
                    _numOfSlaves = _slavesStatus.Length;
                    for (int j = 1; j < _slaveStatusStrings.Length; j++)
                    {
                        // Fixed offsets: the block "00112A0FF" gives id "001", macro status 1, op
                        // status "2" and alarms "A0FF", which is everything from offset 5.
                        _slavesStatus[j - 1].slaveId = _slaveStatusStrings[j].Substring(0, 3);
                        _slavesStatus[j - 1].slaveOpMacroStatus = Convert.ToInt32(_slaveStatusStrings[j].Substring(3, 1));
                        _slavesStatus[j - 1].slaveOpStatus = _slaveStatusStrings[j].Substring(4, 1);
                        int alarmsOffset = 5;
                        _slavesStatus[j - 1].slaveAlarms = _slaveStatusStrings[j].Substring(alarmsOffset, _slaveStatusStrings[j].Length - alarmsOffset);
                    }
                    rcvdMessageOpStatus.DeviceIdCode = _deviceIdCode;
                    rcvdMessageOpStatus.BodyLength = _bodyLength;
                    rcvdMessageOpStatus.NumOfSlaves = _numOfSlaves;
                    rcvdMessageOpStatus.TimeStamp = _timeStamp;
                    rcvdMessageOpStatus.DiagnosticByte = _diagnosticByte;
                    rcvdMessageOpStatus.SlavesStatus = _slavesStatus;
                    retStatus = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("DalleDexParserOpStatus ProcessMsg(): " + ex.Message);
            }
            return retStatus;
        }
    }
}
