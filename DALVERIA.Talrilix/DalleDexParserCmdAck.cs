/*
 * Parses a command-acknowledgement message. InitRegexMsgPattern, called from both constructors,
 * sets a pattern for the header followed by the destination slave, the command id, the command
 * number and a one-digit result, separated by ';'. ProcessMsg matches the received text, walks the
 * captured groups by index and copies them into the caller's DalleDexCmdAck. It returns false when
 * the text does not match or when any step throws.
 */
using System;
using System.Text.RegularExpressions;

namespace DALVERIA.Talrilix
{
    /// <summary>
    /// CMD_ACK Header specific format:
    /// <1B><stx><1B><device id_type><5B><deviceCode><4B><additional_body_lung><10B><timestamp><1B><|><3B><SID
    /// DESTINAZIONE><XB><; separat
    /// ore ><XB><ID COMANDO>< separatore ><3Byte><numero_comando ><1Byte><;><1B|2B><esito_del_comando><1Byte><etx><CRC>
    /// </summary>
    public class DalleDexParserCmdAck : DalleDexParserBase
    {
        private string _slaveIdDest;
        private string _cmdId;
        private string _cmdResult;
        private string _cmdNum;

        public DalleDexParserCmdAck() : base()
        {
            InitRegexMsgPattern();
        }

        public DalleDexParserCmdAck(string receivedMsg) : base(receivedMsg)
        {
            InitRegexMsgPattern();
        }

        public override void InitRegexMsgPattern()
        {
            // Groups in order: 17-char device code, 4-digit body length, optional 10-digit
            // timestamp, '|', 3-digit slave, ';', 1–3 char command id, ';', 1–4 digit command
            // number, ';', result digit. With no end anchor, text after the result digit is
            // ignored.
            this._receivedMsgRegex =
                @"^(\S{17})" +
                @"([0-9]{4})" +
                @"([0-9]{10})?(\|)" +
                @"([0-9]{3})" +
                @"(\;)" +
                @"(\S{1,3})" +
                @"(\;)" +
                @"([0-9]{1,4})" +
                @"(\;)([0-9]{1})";
        }

        //ProcessMessage() check if regex is matching then parses the mesage pointed by REGEX
        public bool ProcessMsg(ref DalleDexCmdAck rcvdMessageCmdAck)
        {
            bool retStatus = false;
            try
            {
                if (Regex.Match(_receivedMsgString, _receivedMsgRegex).Success)
                {
                    // Splitting with the pattern that matched from the start gives an empty prefix
                    // at index 0 and then the captured groups in order, so reading starts at index
                    // 1.
                    var fields = Regex.Split(_receivedMsgString, _receivedMsgRegex);
                    int i = 1;
                    _deviceIdCode = fields[i++];
                    _bodyLength = Convert.ToInt32(fields[i++]);
                    // When the optional timestamp group is not captured, Split leaves it out and
                    // this slot already holds the '|'. Ten digits above 2147483647 make ToInt32
                    // throw, and the catch turns that into false.
                    if (fields[i] != "|")
                        _timeStamp = Convert.ToInt32(fields[i++]);
                    // Skips the '|'. Each later 'i += 1' skips a ';' group, so with a timestamp
                    // the result is read from fields[11] and without one from fields[10].
                    i++;
                    _slaveIdDest = fields[i++];
                    i += 1;
                    _cmdId = fields[i++];
                    i += 1;
                    _cmdNum = fields[i++];
                    i += 1;
                    _cmdResult = fields[i];
                    // The caller's object is written only after every field has been extracted, so
                    // a throw above leaves it untouched.
                    rcvdMessageCmdAck.TimeStamp = _timeStamp;
                    rcvdMessageCmdAck.DeviceIdCode = _deviceIdCode;
                    rcvdMessageCmdAck.BodyLength = _bodyLength;
                    rcvdMessageCmdAck.SlaveIdDest = _slaveIdDest;
                    rcvdMessageCmdAck.CmdId = _cmdId;
                    rcvdMessageCmdAck.CmdNum = _cmdNum;
                    rcvdMessageCmdAck.CmdResult = _cmdResult;
                    retStatus = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("DalleDexParserCmdAck ProcessMsg(): " + ex.Message);
            }
            return retStatus;
        }
    }
}
