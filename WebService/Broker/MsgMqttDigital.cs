using Newtonsoft.Json;
using FenriRio.Core;
using System;

/// <summary>
/// Definizione del messaggio mqtt per la pubblicazione delle misure verso il sistema DMA (Digital Manifacturing Architecture)
/// </summary>
namespace WebService.Broker
{
    //Messaggio Mqtt per pubblicare un valore dell'indicazione dei cicli macchina
    public class MsgMqttDigital
    {
        //Tag temporale di validita' del dato 
        public DateTime TimeStamp { get; set; }
        //Tipo della macchina 
        public string MachineType {get; set;}
        //Modello della macchina
        public string MachineModel { get; set; }
        //Numero seriale della macchina
        public int MachineNumber { get; set; }
        //Nome della parte
        public string Part { get; set; }
        //Numero della parte
        public int PartNumber { get; set; }
        //Tipo di valore (ciclo macchina ecc.)
        public string ValueKind { get; set; }
        //valore numerico della misura
        double _value = double.NaN;
        /// <summary>
        /// Stays NaN unless a number is given. JSON without Value also gives NaN, because the field
        /// initializer runs before deserialization.
        /// </summary>
        public double Value
        {
            get { return _value; }
            set { _value = value; }
        }
        //Valore testo della misura
        public string TextValue { get; set; }
        //Indica se il time stamp (sopra) deve essere arrotondato (tipicamente di noi non serve)
        public bool RoundTimeStamp { get; set; }
        //Contatore letto (se presente)
        public int ReadClock { get; set; }
        //Indica se il time stamp (UTC) va sostituito (quasi sempre si vuole fare questa operazione)
        public bool ReplaceUtcTime { get; set; }
        //Indica se il dato va effettivamente elaborato o se serve solo per ottenere lo stato
        public bool ForwardMeasure { get; set; }
        //Indica se il dato va registrato nello storico
        public bool StoreMeasure { get; set; }

        /// <summary>
        /// valueNum defaults to NaN for text-only measures. StoreMeasure is not set here, so it
        /// keeps its previous value, which is false on a new instance.
        /// </summary>
        public void PrepareMsg(int timestamp, int readClock, string machineType, string machineModel, int machineNumber, string part, int partNumber, string valueKind, string valueText, double valueNum = Double.NaN)
        {
            //Tag temporale
            TimeStamp = FenriRio.Core.DateTimeUtils.TimestampToDateTime((ulong)timestamp);
            // Same truncation to whole seconds as in MsgMqttCustomer, via an it-IT day/month/year
            // string. The result has kind Unspecified.
            TimeStamp = Convert.ToDateTime(TimeStamp.Day.ToString() + "/" + TimeStamp.Month.ToString() + "/" + TimeStamp.Year.ToString() + " " + TimeStamp.Hour.ToString() + ":" + TimeStamp.Minute.ToString() + ":" + TimeStamp.Second.ToString(), System.Globalization.CultureInfo.GetCultureInfo("it-IT").DateTimeFormat);
            MachineType = machineType;
            MachineModel = machineModel;
            MachineNumber = machineNumber;
            Part = part;
            PartNumber = partNumber;
            ValueKind = valueKind;
            Value = valueNum;
			TextValue = valueText;

			// These three flags are always forced true for a prepared message, whatever they held
			// before.
			RoundTimeStamp = true;
            ReadClock = readClock;
            ReplaceUtcTime = true;
            ForwardMeasure = true;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// On failure returns false with no field changed. A JSON null throws at the first copy and
        /// is caught.
        /// </summary>
        public bool FromJson(string json)
        {
            bool res = false;
            try
            {
                MsgMqttDigital ret = JsonConvert.DeserializeObject<MsgMqttDigital>(json);

                TimeStamp = ret.TimeStamp;
                MachineType = ret.MachineType;
                MachineModel = ret.MachineModel;
                MachineNumber = ret.MachineNumber;
                Part = ret.Part;
                PartNumber = ret.PartNumber;
                ValueKind = ret.ValueKind;
                Value = ret.Value;
                TextValue = ret.TextValue;
                RoundTimeStamp = ret.RoundTimeStamp;
                ReadClock = ret.ReadClock;
                ReplaceUtcTime = ret.ReplaceUtcTime;
                ForwardMeasure = ret.ForwardMeasure;
                StoreMeasure = ret.StoreMeasure;
                res = true;
            }
            catch (Exception)
            {
            }

            return res;

        }
    }
}
