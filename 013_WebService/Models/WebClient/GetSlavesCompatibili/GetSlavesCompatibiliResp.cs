using System.Collections.Generic;
using WebServiceTalrilix.Models.WebClient.GetParametriDaInviareSlavesCompatibili;

namespace WebServiceTalrilix.Models.WebClient.GetSlavesCompatibili
{
	public class GetSlavesCompatibiliResp
	{
		public List<SlaveInfoTipo> slaves_compatibili { get; set; }
	}
}
