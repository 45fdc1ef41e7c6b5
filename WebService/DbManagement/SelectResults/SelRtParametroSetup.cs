/*
 * Result row as a DataObject whose JSON form omits matricola_dispositivo; both values are strings
 * and both timestamps are nullable.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	[JsonObject]
	public class SelRtParametroSetup: DataObject
	{
		[JsonIgnore]
		[FieldAttribute("MATRICOLA_DISPOSITIVO")]
		public String	matricola_dispositivo	{ get;set; }
		[FieldAttribute("ID_SLAVE")]
		public Int32	id_slave	{ get;set; }
		[FieldAttribute("ID_PARAMETRO")]
		public Int32	id_parametro	{ get;set; }
		/// <summary>
		/// A string here, though SelAnagValoreParametroCondizionante.valore_parametro is Int32.
		/// </summary>
		[FieldAttribute("VALORE_PARAMETRO")]
		public String	valore_parametro	{ get;set; }
		[FieldAttribute("TS_RICEZIONE")]
		public DateTime?	ts_ricezione	{ get;set; }
		[FieldAttribute("VALORE_SETUP")]
		public String	valore_setup	{ get;set; }
		[FieldAttribute("TS_SETUP")]
		public DateTime?	ts_setup	{ get;set; }

	}
}
