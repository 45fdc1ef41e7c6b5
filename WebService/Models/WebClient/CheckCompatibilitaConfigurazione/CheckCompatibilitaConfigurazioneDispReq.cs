/*
 * Request body that pairs a Configurazione to check with the device identified by
 * matricola_dispositivo.
 */
using WebService.Models.WebClient.ConfigurazioneManage;

namespace WebService.Models.WebClient.CheckCompatibilitaConfigurazione
{
	public class CheckCompatibilitaConfigurazioneDispReq
	{
		public Configurazione configurazione { get; set; }
		public string matricola_dispositivo { get; set; }
	}
}
