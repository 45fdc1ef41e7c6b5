/*
 * Response that wraps an array of StatoOperativo records; each pairs a type id with a string
 * id_stato_operativo and a description.
 */
namespace WebService.Models.WebClient.GetAnagStatiOperativi
{
    public class GetAnagStatiOperativiResp
    {
        public StatoOperativo[] stati { get; set; }
    }

    public class StatoOperativo
    {
        public string id_tipo_dispositivo_o_slave { get; set; }
        public string id_stato_operativo { get; set; }
        public string descrizione { get; set; }
    }
}
