using Newtonsoft.Json;
using FenriRio.Core;
using System;

namespace WebService.Broker
{
    //Messaggio Mqtt per pubblicare un valore dell'indicazione dei cicli macchina
    public class MsgMqttCustomer
    {
        //Tag temporale di validita' del dato 
        public DateTime TS { get; set; }
        //Nome del gruppo dispositivo
        public string DevGr { get; set; }
        //Serial number del dispositivo
        public string DevSerNum { get; set; }
        //Tipo del dispositivo
        public string DevType { get; set; }
        //Nome del dispositivo (stazione di lavoro)
        public string DevName { get; set; }
        //Id dello slave
        public int SlvId { get; set; }
        //Tipo di slave
        public string SlvType { get; set; }
        //Nome dello slave
        public string SlvName { get; set; }
        //Id della variabile
        public int VarId { get; set; }
        //Valore della variabile
        public string VarVal { get; set; }

        /// <summary>
        /// Fills every field, so calling it again overwrites the whole message.
        /// </summary>
        public void PrepareMsg(int timestamp, string deviceGroup, string deviceSerialNumber, string deviceType, string deviceName, int slaveId, string slaveType, string slaveName, int variableId, string variableValue)
        {
            //Tag temporale
            TS = FenriRio.Core.DateTimeUtils.TimestampToDateTime((ulong)timestamp);
            // Rebuilding the time through an it-IT day/month/year string drops the sub-second part
            // and leaves the kind Unspecified, e.g. 14:05:09.750 becomes 14:05:09.
            TS = Convert.ToDateTime(TS.Day.ToString() + "/" + TS.Month.ToString() + "/" + TS.Year.ToString() + " " + TS.Hour.ToString() + ":" + TS.Minute.ToString() + ":" + TS.Second.ToString(), System.Globalization.CultureInfo.GetCultureInfo("it-IT").DateTimeFormat);
            DevGr = deviceGroup;
            DevSerNum = deviceSerialNumber;
            DevType = deviceType;
            DevName = deviceName;
            SlvId = slaveId;
            SlvType = slaveType;
            SlvName = slaveName;
            VarId = variableId;
            VarVal = variableValue;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Returns false and leaves this instance untouched on bad JSON. A literal null fails at
        /// the first copy, before anything is assigned. Fields missing from the JSON arrive as 0 or
        /// null.
        /// </summary>
        public bool FromJson(string json)
        {
            bool res = false;
            try
            {
                MsgMqttCustomer ret = JsonConvert.DeserializeObject<MsgMqttCustomer>(json);

                TS = ret.TS;
                DevGr = ret.DevGr;
                DevSerNum = ret.DevSerNum;
                DevType = ret.DevType;
                DevName = ret.DevName;
                SlvId = ret.SlvId;
                SlvType = ret.SlvType;
                SlvName = ret.SlvName;
                VarId = ret.VarId;
                VarVal = ret.VarVal;
                res = true;
            }
            catch (Exception)
            {
            }

            return res;
        }
    }
}
