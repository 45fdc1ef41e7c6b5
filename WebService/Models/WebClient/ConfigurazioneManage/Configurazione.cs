/*
 * Models a device configuration as JSON-shaped classes. Configurazione holds a creation timestamp,
 * the device part and a list of slaves. The device and each slave carry a Compatibilita (tipo,
 * sottotipo, firmware, variabili) and parametri, and both of those lists hold id/value pairs.
 * CompatibilitaSlave reports the result for one slave, and ConfigSlave.GetCopy lets a slave
 * configuration be edited without touching its source.
 */
using System;
using System.Collections.Generic;

namespace WebService.Models.WebClient.ConfigurazioneManage
{
	public class Configurazione
	{
		public DateTime ts_creazione { get; set; }
        public ConfigDispositivo dispositivo { get; set; }
		public List<ConfigSlave> slaves { get; set; }
    }

    public class Compatibilita
    {
        public string tipo { get; set; }
        public int sottotipo { get; set; }
        public string firmware { get; set; }
        public List<ValueIdPair> variabili { get; set; }
    }

    public class ValueIdPair
    {
        /// <summary>
        /// Declaring the two-argument constructor removes the implicit parameterless one, so it is
        /// declared here to keep new ValueIdPair() with property setters possible.
        /// </summary>
        public ValueIdPair() { }
        public ValueIdPair(int id, string valore)
        {
            this.id = id;
            this.valore = valore;
        }
        public int id { get; set; }
        public string valore { get; set; }
    }

    public class ConfigDispositivo
    {
        public Compatibilita compatibilita { get; set; }
        public List<ValueIdPair> parametri { get; set; }
    }

    public class ConfigSlave
    {
        public int slave_id { get; set; }
        public Compatibilita compatibilita { get; set; }
        public List<ValueIdPair> parametri { get; set; }

        /// <summary>
        /// Copies compatibilita and parametri into newly built Compatibilita and ValueIdPair
        /// objects, so changing the copy's lists or pairs leaves this instance unchanged. The
        /// strings are shared, which is harmless because strings are immutable.
        /// </summary>
        public ConfigSlave GetCopy()
        {
            ConfigSlave newObj = new ConfigSlave();
            // A null compatibilita, variabili or parametri stays null in the copy instead of
            // becoming an empty object or list.
            if(this.compatibilita != null)
            {
                newObj.compatibilita = new Compatibilita();
                newObj.compatibilita.firmware = this.compatibilita.firmware;
                newObj.compatibilita.sottotipo = this.compatibilita.sottotipo;
                newObj.compatibilita.tipo = this.compatibilita.tipo;
                if (this.compatibilita.variabili != null)
                {
                    newObj.compatibilita.variabili = new List<ValueIdPair>();
                    foreach(ValueIdPair variabile in this.compatibilita.variabili)
                    {
                        newObj.compatibilita.variabili.Add(new ValueIdPair(variabile.id, variabile.valore));
                    }
                }
            }
            if(this.parametri != null)
            {
                newObj.parametri = new List<ValueIdPair>();
                foreach(ValueIdPair parametro in this.parametri)
                {
                    newObj.parametri.Add(new ValueIdPair(parametro.id, parametro.valore));
                }
            }
            return newObj;
        }
    }

    public class CompatibilitaSlave
    {
        /// <summary>
        /// Pairs a slave_id with the result that the compatibility check produced for that slave.
        /// </summary>
        public CompatibilitaSlave(int slave_id, WebService.Utilities.UtilsConfigurations.COMPATIBILITY_RESULT compatibilitaSlave)
        {
            this.slave_id = slave_id;
            compatibilita_slave = compatibilitaSlave;
        }

        public int slave_id { get; set; }
        public WebService.Utilities.UtilsConfigurations.COMPATIBILITY_RESULT compatibilita_slave { get; set; }
    }
}
