/*
 * Result row as a DataObject mapping six columns by FieldAttribute; id is a string, as are the
 * tipo_dispositivo values in SelDispositivo and SelConfigurazione.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagTipoDispSlave: DataObject
	{
		[FieldAttribute("ID")]
		public String	id	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }
		/// <summary>
		/// Int32 rather than bool, as is every flag_ column in these classes.
		/// </summary>
		[FieldAttribute("FLAG_DISPOSITIVO")]
		public Int32	flag_dispositivo	{ get;set; }
		[FieldAttribute("URL")]
		public String	url	{ get;set; }
		[FieldAttribute("TIPO_CONFIGURAZIONE")]
		public String	tipo_configurazione	{ get;set; }
		[FieldAttribute("SEC_TIMEOUT_CONNESSIONE")]
		public Int32	sec_timeout_connessione	{ get;set; }

	}
}
