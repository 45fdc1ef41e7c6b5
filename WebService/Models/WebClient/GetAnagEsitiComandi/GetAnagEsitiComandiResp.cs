/*
 * Response that wraps an array of EsitoComando records, each a string cod paired with a
 * description.
 */
namespace WebService.Models.WebClient.GetAnagEsitiComandi
{
    public class EsitoComando
    {
        public string cod { get; set; }
        public string descrizione { get; set; }
    }

    public class GetAnagEsitiComandiResp
    {
        public EsitoComando[] esiti { get; set; }
    }
}
