/*
 * Response carrying the web service version as a single string.
 */
namespace WebService.Models.WebClient.GetVersioneWs
{
    public class GetVersioneWsResp
    {
        public string versione_ws { get; set; }
    }
}
