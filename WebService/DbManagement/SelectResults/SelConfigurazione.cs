/*
 * Result row as a DataObject with eleven FieldAttribute-mapped properties; the id and both user
 * ids are Int64, and the two timestamps are non-nullable DateTime.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelConfigurazione: DataObject
	{
		[FieldAttribute("ID")]
		public Int64	id	{ get;set; }
		[FieldAttribute("NOME")]
		public String	nome	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }
		[FieldAttribute("TIPO_DISPOSITIVO")]
		public String	tipo_dispositivo	{ get;set; }
		/// <summary>
		/// Int64 here, while SelSlaveInfoTipo.sottotipo_slave and
		/// SelAnagSottotipoDispSlave.id_sottotipo are Int32.
		/// </summary>
		[FieldAttribute("SOTTOTIPO_DISPOSITIVO")]
		public Int64	sottotipo_dispositivo	{ get;set; }
		[FieldAttribute("FIRMWARE")]
		public String	firmware	{ get;set; }
		[FieldAttribute("TS_CREAZIONE")]
		public DateTime	ts_creazione	{ get;set; }
		[FieldAttribute("ID_UTENTE_CREAZIONE")]
		public Int64	id_utente_creazione	{ get;set; }
		[FieldAttribute("TS_ULTIMO_AGGIORNAMENTO")]
		public DateTime	ts_ultimo_aggiornamento	{ get;set; }
		[FieldAttribute("ID_UTENTE_ULTIMO_AGGIORNAMENTO")]
		public Int64	id_utente_ultimo_aggiornamento	{ get;set; }
		/// <summary>
		/// Kept as a raw string; this class does not parse it.
		/// </summary>
		[FieldAttribute("JSON_CONFIGURAZIONE")]
		public String	json_configurazione	{ get;set; }

	}
}
