using System.Collections.Generic;
using DALVERIA.Talrilix;

namespace WebServiceTalrilix.Models.WebClient.GetParametriDaInviareSlavesCompatibili
{
	public class GetParametriDaInviareSlavesCompatibiliResp
	{
		public List<NorleVia> parametri_da_inviare { get; set; }
		public List<SlaveInfoTipo> informazioni_slaves { get; set; }
    }
}
