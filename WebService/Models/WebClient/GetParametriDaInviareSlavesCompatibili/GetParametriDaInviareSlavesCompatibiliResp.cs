/*
 * Response that carries the NorleVia entries in parametri_da_inviare, along with the tipo,
 * sottotipo and firmware details of slaves.
 */
using System.Collections.Generic;
using DALVERIA.Talrilix;

namespace WebService.Models.WebClient.GetParametriDaInviareSlavesCompatibili
{
	public class GetParametriDaInviareSlavesCompatibiliResp
	{
		public List<NorleVia> parametri_da_inviare { get; set; }
		public List<SlaveInfoTipo> informazioni_slaves { get; set; }
    }
}
