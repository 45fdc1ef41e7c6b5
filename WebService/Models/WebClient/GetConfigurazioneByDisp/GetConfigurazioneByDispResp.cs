/*
 * Response that wraps a single Configurazione object from the ConfigurazioneManage models.
 */
using WebService.Models.WebClient.ConfigurazioneManage;

namespace WebService.Models.WebClient.GetConfigurazioneByDisp
{
    public class GetConfigurazioneByDispResp
    {
        public Configurazione configurazione { get; set; }
    }
}
