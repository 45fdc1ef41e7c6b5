/*
 * Response that wraps an array of LivelloProfilo records, each holding a 64-bit id and a
 * description.
 */
namespace WebService.Models.WebClient.GetAnagLivelliProfili
{
    public class GetAnagLivelliProfiliResp
    {
        public LivelloProfilo[] livelli { get; set; }
    }

    public class LivelloProfilo
    {
        public long id { get; set; }
        public string descrizione { get; set; }
    }
}
