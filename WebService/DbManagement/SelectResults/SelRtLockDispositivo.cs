/*
 * Result row as a DataObject pairing matricola_dispositivo with an Int64 id_utente and a
 * non-nullable DateTime ts_keepalive.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelRtLockDispositivo: DataObject
	{
		[FieldAttribute("MATRICOLA_DISPOSITIVO")]
		public String	matricola_dispositivo	{ get;set; }
		[FieldAttribute("ID_UTENTE")]
		public Int64	id_utente	{ get;set; }
		[FieldAttribute("TS_KEEPALIVE")]
		public DateTime	ts_keepalive	{ get;set; }

	}
}
