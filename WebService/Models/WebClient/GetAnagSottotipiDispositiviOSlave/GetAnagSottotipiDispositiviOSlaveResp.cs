/*
 * Response that wraps an array of SottotipoDispSlave records, each a string id_tipo with an
 * integer id_sottotipo and a description.
 */
namespace WebService.Models.WebClient.GetAnagSottotipiDispositiviOSlave
{
    public class GetAnagSottotipiDispositiviOSlaveResp
    {
        public SottotipoDispSlave[] sottotipi{ get; set; }
    }

    public class SottotipoDispSlave
    {
        public string id_tipo { get; set; }
        public int id_sottotipo { get; set; }
        public string descrizione { get; set; }
    }
}
