/*
 * Result row as a DataObject whose properties carry FieldAttribute column names; they are strings
 * or Int32, except one nullable integer.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagComando: DataObject
	{
		[FieldAttribute("ID_TIPO_DISPOSITIVO")]
		public String	id_tipo_dispositivo	{ get;set; }
		[FieldAttribute("ID_COMANDO")]
		public String	id_comando	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }
		[FieldAttribute("HELP")]
		public String	help	{ get;set; }
		[FieldAttribute("FLAG_IN_MANUALE")]
		public Int32	flag_in_manuale	{ get;set; }
		[FieldAttribute("ID_TIPO_SLAVE")]
		public String	id_tipo_slave	{ get;set; }
		/// <summary>
		/// Nullable, so a row can have no value here; otherwise the same Int32 type as
		/// SelAnagVariabile.id_variabile.
		/// </summary>
		[FieldAttribute("ID_VARIABILE")]
		public Int32?	id_variabile	{ get;set; }

	}
}
