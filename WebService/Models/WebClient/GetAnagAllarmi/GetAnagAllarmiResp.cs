/*
 * Response that wraps an array of Allarme records. Each record carries a string type id, an
 * integer id_allarme, a description and an integer gravita, plus a nullable mask_sottotipi that is
 * null when no mask is given.
 */
namespace WebService.Models.WebClient.GetAnagAllarmi
{
    public class Allarme
    {
        public string id_tipo_dispositivo_o_slave { get; set; }
        public int id_allarme { get; set; }
        public string descrizione { get; set; }
        public int gravita { get; set; }
        public int? mask_sottotipi { get; set; }
    }

    public class GetAnagAllarmiResp
    {
        public Allarme[] allarmi { get; set; }
    }
}
