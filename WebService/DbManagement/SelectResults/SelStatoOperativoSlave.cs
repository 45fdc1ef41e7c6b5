/*
 * Result row as a DataObject whose JSON output omits matricola_dispositivo; macrostato and
 * stato_operativo share their types with SelDispositivo.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	[JsonObject]
	public class SelStatoOperativoSlave: DataObject
	{
		[JsonIgnore]
		[FieldAttribute("MATRICOLA_DISPOSITIVO")]
		public String	matricola_dispositivo	{ get;set; }
		[FieldAttribute("ID_SLAVE")]
		public Int32	id_slave	{ get;set; }
		[FieldAttribute("MACROSTATO")]
		public Int32?	macrostato	{ get;set; }
		[FieldAttribute("STATO_OPERATIVO")]
		public String	stato_operativo	{ get;set; }
		/// <summary>
		/// Both timestamps are nullable DateTime.
		/// </summary>
		[FieldAttribute("TS_INVIO")]
		public DateTime?	ts_invio	{ get;set; }
		[FieldAttribute("TS_RICEZIONE")]
		public DateTime?	ts_ricezione	{ get;set; }

	}
}
