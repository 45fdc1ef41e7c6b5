/*
 * Result row as a DataObject whose JSON output leaves out matricola_dispositivo through
 * JsonIgnore; the value is a string and both timestamps are nullable.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	[JsonObject]
	public class SelRtVariabile: DataObject
	{
		[JsonIgnore]
		[FieldAttribute("MATRICOLA_DISPOSITIVO")]
		public String	matricola_dispositivo	{ get;set; }
		[FieldAttribute("ID_SLAVE")]
		public Int32	id_slave	{ get;set; }
		/// <summary>
		/// Int32, the type of SelAnagVariabile.id_variabile.
		/// </summary>
		[FieldAttribute("ID_VARIABILE")]
		public Int32	id_variabile	{ get;set; }
		[FieldAttribute("VALORE_VARIABILE")]
		public String	valore_variabile	{ get;set; }
		[FieldAttribute("TS_INVIO")]
		public DateTime?	ts_invio	{ get;set; }
		[FieldAttribute("TS_RICEZIONE")]
		public DateTime?	ts_ricezione	{ get;set; }

	}
}
