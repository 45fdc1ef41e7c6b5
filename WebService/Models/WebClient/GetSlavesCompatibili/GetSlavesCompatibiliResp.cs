/*
 * Response that lists slaves as SlaveInfoTipo entries in slaves_compatibili.
 */
using System.Collections.Generic;
using WebService.Models.WebClient.GetParametriDaInviareSlavesCompatibili;

namespace WebService.Models.WebClient.GetSlavesCompatibili
{
	public class GetSlavesCompatibiliResp
	{
		public List<SlaveInfoTipo> slaves_compatibili { get; set; }
	}
}
