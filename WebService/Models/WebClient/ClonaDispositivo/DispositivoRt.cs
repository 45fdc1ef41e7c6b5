/*
 * Transfer shapes for cloning a device. DispositivoRt bundles the device row with lists of
 * query-result rows for its slaves, setup parameters, alarms, variables and slave operating
 * states. GetDispositivoRtReq names a device by matricola_dispositivo, and InsDispositivoRtReq
 * carries a DispositivoRt together with a forceInsert flag.
 */
using System.Collections.Generic;
using WebService.DbManagement.SelectResults;
using Newtonsoft.Json;

namespace WebService.Models.WebClient.ClonaDispositivo
{
	[JsonObject]
	public class DispositivoRt
	{
		public SelDispositivo Dispositivo { get; set; }
		public List<SelSlave> Slaves { get; set; }
		public List<SelRtParametroSetup> Parametri { get; set; }
		public List<SelRtAllarme> Allarmi { get; set; }
		public List<SelRtVariabile> Variabili { get; set; }
		public List<SelStatoOperativoSlave> StatiOperativiSlaves { get; set; }
	}

	public class GetDispositivoRtReq
	{
		public string matricola_dispositivo { get; set; }
	}

	[JsonObject]
	public class InsDispositivoRtReq
	{
		public DispositivoRt dispositivo { get; set; }
		public bool forceInsert { get; set; }
	}
}
