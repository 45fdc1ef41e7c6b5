/*
 * Response that wraps an array of InfoConfigurazione records. Each record has a 64-bit id, nome,
 * description, device type and 64-bit subtype, and a firmware string. It also has non-nullable
 * creation and last-update timestamps with their 64-bit user ids, plus the configuration itself as
 * a json_configurazione string.
 */
using System;

namespace WebService.Models.WebClient.GetConfigurazioni
{
    public class InfoConfigurazione
    {
        public long id { get; set; }
        public string nome { get; set; }
        public string descrizione { get; set; }
        public string tipo_dispositivo { get; set; }
        public long sottotipo_dispositivo { get; set; }
        public string firmware { get; set; }
        public DateTime ts_creazione { get; set; }
        public long id_utente_creazione { get; set; }
        public DateTime ts_ultimo_aggiornamento { get; set; }
        public long id_utente_ultimo_aggiornamento { get; set; }

        public string json_configurazione { get; set; }
    }

    public class GetConfigurazioniResp
    {
        public InfoConfigurazione[] configurazioni { get; set; }
    }
}
