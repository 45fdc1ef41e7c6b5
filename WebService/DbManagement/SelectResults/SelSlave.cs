/*
 * Result row as a DataObject; JsonObject serializes every public property except
 * matricola_dispositivo, which JsonIgnore removes.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	[JsonObject]
	public class SelSlave: DataObject
	{
		[JsonIgnore]
		[FieldAttribute("MATRICOLA_DISPOSITIVO")]
		public String	matricola_dispositivo	{ get;set; }
		[FieldAttribute("ID_SLAVE")]
		public Int32	id_slave	{ get;set; }
		[FieldAttribute("TIPO_SLAVE")]
		public String	tipo_slave	{ get;set; }
		/// <summary>
		/// Nullable, as in SelDispositivo and unlike the same column in SelConfigurazione.
		/// </summary>
		[FieldAttribute("TS_ULTIMO_AGGIORNAMENTO")]
		public DateTime?	ts_ultimo_aggiornamento	{ get;set; }
		[FieldAttribute("NOME_SLAVE")]
		public String	nome_slave	{ get;set; }

	}
}
