using WebServiceTalrilix.Models.WebClient.ConfigurazioneManage;

namespace WebServiceTalrilix.Models.WebClient.CheckCompatibilitaConfigurazione
{
	public class CheckCompatibilitaConfigurazioneDispReq
	{
		public Configurazione configurazione { get; set; }
		public string matricola_dispositivo { get; set; }
	}
}
