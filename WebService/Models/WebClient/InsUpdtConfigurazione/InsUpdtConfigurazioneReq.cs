/*
 * Configuration request. It carries a nullable 64-bit id, a name and a description, the
 * configuration itself as a JSON string, device type, subtype and firmware strings, and an Int32
 * id_utente.
 */
using System;

namespace WebService.Models.WebClient.InsUpdtConfigurazione
{
    public class InsUpdtConfigurazioneReq
    {
        public Nullable<Int64> id { get; set; }
        public string nome { get; set; }
        public string descrizione { get; set; }
        public string json_configurazione { get; set; }
        public string tipo_dispositivo { get; set; }
        public string sottotipo_dispositivo { get; set; }
        public string firmware { get; set; }
        public Int32 id_utente { get; set; }
    }
}
