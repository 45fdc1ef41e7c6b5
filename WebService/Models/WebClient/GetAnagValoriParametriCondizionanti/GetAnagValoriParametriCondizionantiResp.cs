/*
 * Response that wraps an array of ValoreParametroCondizionante records. Each record ties a type id
 * and id_parametro to an integer valore_parametro. It also carries that value's own
 * fattore_divisione, numero_decimali and unit, and nullable val_min and val_max bounds that can be
 * missing.
 */
namespace WebService.Models.WebClient.GetAnagValoriParametriCondizionanti
{
    public class GetAnagValoriParametriCondizionantiResp
    {
        public ValoreParametroCondizionante[] valori { get; set; }
    }

    public class ValoreParametroCondizionante
    {
        public string id_tipo_dispositivo_o_slave { get; set; }
        public int id_parametro { get; set; }
        public int valore_parametro { get; set; }
        public int fattore_divisione { get; set; }
        public int numero_decimali { get; set; }
        public string unita_misura { get; set; }
        public int? val_min { get; set; }
        public int? val_max { get; set; }
    }
}
