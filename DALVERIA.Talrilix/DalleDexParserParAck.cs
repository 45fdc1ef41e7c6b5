/*
 * Parses a parameter-acknowledgement message. After the header come one or more slave blocks, each
 * prefixed by '|' and holding a 3-digit slave id and ';'-separated id=value pairs. ProcessMsg
 * takes the body as one string, splits it on '|', ';' and '=' into SlaveParameters entries, and
 * writes them with the header fields into the caller's DalleDexParAck. A malformed pair stops
 * parsing at once and returns false.
 */
using System;
using System.Text.RegularExpressions;

namespace DALVERIA.Talrilix
{
    /// <summary>
    /// PAR_ACK Header specific format:
    /// <1B><stx><1B><device id_type><5B><deviceCode><4B><additional_body_lung><10B><timestamp><1B><|>
    /// ((<3BSID><1B><;><1-40BID><1B><=><0-40B VALORE> <1B><;> <1-40B PAR>
    ///  <1B><=><0 -40Bvalore> <1B><; ><1-40BID ><1B><=>< 0-40BVALORE><1B><"|"> )...)* <XB><etx><CRC>
    /// </summary>
    public class DalleDexParserParAck : DalleDexParserBase
    {
        public DalleDexParserParAck() : base()
        {
            InitRegexMsgPattern();
        }

        public DalleDexParserParAck(string receivedMsg) : base(receivedMsg)
        {
            InitRegexMsgPattern();
        }

        public override void InitRegexMsgPattern()
        {
            // The '|' sits inside group 4 here. Because \S+ also matches '|', ';' and '=', group 4
            // normally covers all text from the first '|' up to the first whitespace, not just one
            // slave block.
            this._receivedMsgRegex =
                @"^(\S{17})" +
                @"([0-9]{4})" +
                @"([0-9]{10})?(\|" +
                @"([0-9]{3})" +
                @"(\;\S+=\S+)+)+";
        }

        //ProcessMessage() check if regex is matching then parses the mesage pointed by REGEX
        public bool ProcessMsg(ref DalleDexParAck rcvdMessageParAck)
        {
            bool retStatus = false;
            try
            {
                if (Regex.Match(_receivedMsgString, _receivedMsgRegex).Success)
                {
                    var fields = Regex.Split(_receivedMsgString, _receivedMsgRegex);
                    int i = 1;
                    _deviceIdCode = fields[i++];
                    _numOfSlaves = 0;
                    _bodyLength = Convert.ToInt32(fields[i++]);
                    // Tests the first character because the pipe begins group 4 rather than
                    // forming a group of its own.
                    if (fields[i][0] != '|')
                    {
                        _timeStamp = Convert.ToInt32(fields[i++]);
                    }
                    //No timestamp?
                    {
                        // A plain block that always runs. Element 0 of the split is empty because
                        // the captured text starts with '|'.
                        string[] slaveParStrings = fields[i].Split('|');

                        SlaveParameters[] slavePars = new SlaveParameters[slaveParStrings.Length - 1];
                        for (int j = 1; j < slaveParStrings.Length; j++)
                        {
                            try
                            {
                                string[] parameterStrings = slaveParStrings[j].Split(';');
                                Param[] parameters = new Param[parameterStrings.Length - 1];
                                // The text before the first ';' is the slave id: "001;P1=5;P2=7"
                                // gives slave "001" with the pairs (P1,"5") and (P2,"7").
                                slavePars[j - 1].slaveId = parameterStrings[0];
                                for (int k = 1; k < parameterStrings.Length; k++)
                                {
                                    string[] parIdValue = parameterStrings[k].Split('=');
                                    parameters[k - 1].parId = parIdValue[0];
                                    // A pair with no '=' makes index 1 throw. A value that
                                    // contains '=' keeps only the part before its second '='.
                                    parameters[k - 1].parValue = parIdValue[1];
                                }
                                slavePars[j - 1].parameters = parameters;
                                // Set on each pass. If a later block throws, the target already
                                // holds this partly filled array while its header fields stay
                                // unset.
                                rcvdMessageParAck.SlavePars = slavePars;
                            }
                            catch (Exception ex)
                            {
                                _log.Error("ProcessMsg() for cile: " + ex.Message);
                                return false;
                            }
                        }
                    }
                    rcvdMessageParAck.DeviceIdCode = _deviceIdCode;
                    rcvdMessageParAck.BodyLength = _bodyLength;

                    rcvdMessageParAck.TimeStamp = _timeStamp;
                    retStatus = true;

                }
            }
            catch (Exception ex)
            {
                _log.Error("DalleDexParserParAck ProcessMsg(): " + ex.Message);
            }
            return retStatus;
        }
    }
}
