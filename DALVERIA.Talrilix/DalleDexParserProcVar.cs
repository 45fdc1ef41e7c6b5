/*
 * Parses a process-variable message. After the header come one or more slave blocks, each prefixed
 * by '|', with a 3-digit slave id and ';'-separated pairs of a 1–3 digit variable id and a value.
 * ProcessMsg splits the captured block text on '|', ';' and '=' into SlaveVariables entries and
 * counts the blocks as the slave number. It then copies all results into the caller's
 * DalleDexProcVar. Unlike the parameter parser, a block that throws is logged and skipped while
 * parsing goes on.
 */
using System;
using System.Text.RegularExpressions;

namespace DALVERIA.Talrilix
{
    /// <summary>
    /// PROC_VAR Header specific format:
    /// <1B><stx><1B><device id_type><5B><deviceCode><4B><additional_body_lung><10B><timestamp><1B(> << |><3B><SID
    /// ><1B><; ><1-40BID ><1B><=><0-40B VALORE><1B><;><1-40B VAR ><1B><=> < 0-40BVALORE ><1B> < |> ) | (<3BSID><1B
    /// ><; > < 1-40BID ><1B><=><0-40B VALORE><1B>< ; > < 1-40B VAR><1B><=><0 -40Bvalore>  <1B><; ><SID><1B><
    /// ><=>< 0-40BVALORE><1B><|> )...)* <XB><etx><CRC>
    /// </summary>
    public class DalleDexParserProcVar : DalleDexParserBase
    {
        public DalleDexParserProcVar() : base()
        {
            InitRegexMsgPattern();
        }

        public DalleDexParserProcVar(string receivedMsg) : base(receivedMsg)
        {
            InitRegexMsgPattern();
        }

        public override void InitRegexMsgPattern()
        {
            // Values allow 1–40 letters, digits, '-', '+', ',', '_', '.', ':' and whitespace, but
            // never ';', '|' or '='. Splitting the captured text on those characters therefore
            // reproduces the regex's own blocks and pairs. Group 4 spans all blocks, while groups
            // 5 and 6 hold only the last ones.
            this._receivedMsgRegex =
                @"^(\S{17})" +
                @"([0-9]{4})" +
                @"([0-9]{10})?((\|" +
                @"[0-9]{3}" +
                @"(\;" +
                @"[0-9]{1,3}" +
                @"\=" +
                @"[0-9a-zA-Z\-\+,_.:\s]{1,40}" +
                @")+)+)";
          
        }

        //ProcessMessage() check if regex is matching then parses the mesage pointed by REGEX
        public bool ProcessMsg(ref DalleDexProcVar rcvdMessageProcVar)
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
                    SlaveVariables[] slaveVars = new SlaveVariables[_numOfSlaves + 1];
                    // The pipe opens group 4, so a first character other than '|' means the
                    // timestamp was captured at this index.
                    if (fields[i][0] != '|')
                    {
                        _timeStamp = Convert.ToInt32(fields[i++]);
                    }
                    //No timestamp?
                    {
                        // For example, "|001;1=ON;2=12.5|002;7=A B" splits into "",
                        // "001;1=ON;2=12.5" and "002;7=A B". That gives two entries and
                        // NumOfSlaves 2.
                        string[] slaveVarStrings = fields[i].Split('|');

                        slaveVars = new SlaveVariables[slaveVarStrings.Length - 1];
                        _numOfSlaves = slaveVars.Length;
                        for (int j = 1; j < slaveVarStrings.Length; j++)
                        {
                            try
                            {
                                // The text before the first ';' is the slave id; each later item
                                // is an id=value pair.
                                string[] variableStrings = slaveVarStrings[j].Split(';');
                                Variable[] variables = new Variable[variableStrings.Length - 1];
                                slaveVars[j - 1].slaveId = variableStrings[0];
                                for (int k = 1; k < variableStrings.Length; k++)
                                {
                                    string[] varIdValue = variableStrings[k].Split('=');
                                    variables[k - 1].varId = varIdValue[0];
                                    variables[k - 1].varValue = varIdValue[1];
                                }
                                slaveVars[j - 1].variables = variables;
                            }
                            catch (Exception ex)
                            {
                                // The failing entry keeps its default field values, and the loop
                                // moves on to the next block.
                                _log.Error("ProcessMsg() for cile: " + ex.Message);
                            }
                        }
                    }
                    rcvdMessageProcVar.DeviceIdCode = _deviceIdCode;
                    rcvdMessageProcVar.NumOfSlaves = _numOfSlaves;
                    rcvdMessageProcVar.BodyLength = _bodyLength;
                    rcvdMessageProcVar.TimeStamp = _timeStamp;
                    rcvdMessageProcVar.SlaveVars = slaveVars;
                    retStatus = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("DalleDexParserProcVars ProcessMsg(): " + ex.Message);
            }
            return retStatus;
        }
    }
}
