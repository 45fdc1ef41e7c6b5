/*
 * Response that wraps an array of TipoDispSlave records. Each record has a string id, a
 * description, an integer flag_dispositivo, a url, a tipo_configurazione string and
 * sec_timeout_connessione as an integer.
 */
namespace WebService.Models.WebClient.GetAnagTipiDispositiviOSlave
{
    public class GetAnagTipiDispositiviOSlaveResp
    {
        public TipoDispSlave[] tipi { get; set; }
    }

    public class TipoDispSlave
    {
        public string id { get; set; }
        public string descrizione { get; set; }
        public int flag_dispositivo { get; set; }
        public string url { get; set; }
        public string tipo_configurazione { get; set; }
        public int sec_timeout_connessione { get; set; }
    }
}
