/*
 * Request naming a device by the single string matricola_dispositivo.
 */
using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.GetConfigurazioneByDisp
{
    public class GetConfigurazioneByDispReq
    {
        public string matricola_dispositivo { get; set; }
    }
}
