/*
 * Result row as a DataObject mapping thirteen columns by FieldAttribute; with no JsonIgnore here,
 * matricola_dispositivo is not kept out of JSON the way it is in SelRtAllarme.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelRtComando: DataObject
	{
		[FieldAttribute("PROGR_COMANDO")]
		public Int32	progr_comando	{ get;set; }
		[FieldAttribute("MATRICOLA_DISPOSITIVO")]
		public String	matricola_dispositivo	{ get;set; }
		/// <summary>
		/// A string, matching SelAnagComando.id_comando.
		/// </summary>
		[FieldAttribute("ID_COMANDO")]
		public String	id_comando	{ get;set; }
		[FieldAttribute("ID_SLAVE")]
		public Int32	id_slave	{ get;set; }
		/// <summary>
		/// All five parameters are strings; none is typed further here.
		/// </summary>
		[FieldAttribute("PARAM_1")]
		public String	param_1	{ get;set; }
		[FieldAttribute("PARAM_2")]
		public String	param_2	{ get;set; }
		[FieldAttribute("PARAM_3")]
		public String	param_3	{ get;set; }
		[FieldAttribute("PARAM_4")]
		public String	param_4	{ get;set; }
		[FieldAttribute("PARAM_5")]
		public String	param_5	{ get;set; }
		[FieldAttribute("ID_UTENTE")]
		public Int64	id_utente	{ get;set; }
		/// <summary>
		/// A string, the type of SelAnagEsitoComando.cod.
		/// </summary>
		[FieldAttribute("COD_ESITO")]
		public String	cod_esito	{ get;set; }
		[FieldAttribute("TS_INVIO")]
		public DateTime?	ts_invio	{ get;set; }
		[FieldAttribute("TS_ACK")]
		public DateTime?	ts_ack	{ get;set; }

	}
}
