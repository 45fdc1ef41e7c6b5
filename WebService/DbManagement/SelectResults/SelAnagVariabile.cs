/*
 * Result row as a DataObject with sixteen FieldAttribute-mapped properties; it shares eleven
 * columns with SelAnagParametroSetup and adds mod_visualizzazione, flag_invio_mqtt, mask_sottotipi
 * and id_parametro_condizionante.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagVariabile: DataObject
	{
		[FieldAttribute("ID_TIPO_DISPOSITIVO_O_SLAVE")]
		public String	id_tipo_dispositivo_o_slave	{ get;set; }
		/// <summary>
		/// Int32, matching SelRtVariabile.id_variabile, and SelAnagComando.id_variabile apart from
		/// that one being nullable.
		/// </summary>
		[FieldAttribute("ID_VARIABILE")]
		public Int32	id_variabile	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }
		[FieldAttribute("UNITA_MISURA")]
		public String	unita_misura	{ get;set; }
		[FieldAttribute("ID_RAPPRESENTAZIONE")]
		public Int32	id_rappresentazione	{ get;set; }
		[FieldAttribute("FATTORE_DIVISIONE")]
		public Int32	fattore_divisione	{ get;set; }
		[FieldAttribute("NUMERO_DECIMALI")]
		public Int32	numero_decimali	{ get;set; }
		[FieldAttribute("LIVELLO_PROFILO")]
		public Int32	livello_profilo	{ get;set; }
		[FieldAttribute("ORDINE_VISUALIZZAZIONE")]
		public Int32	ordine_visualizzazione	{ get;set; }
		[FieldAttribute("MOD_VISUALIZZAZIONE")]
		public Int32	mod_visualizzazione	{ get;set; }
		[FieldAttribute("VAL_MIN")]
		public Int32?	val_min	{ get;set; }
		[FieldAttribute("VAL_MAX")]
		public Int32?	val_max	{ get;set; }
		[FieldAttribute("FLAG_INVIO_MQTT")]
		public Int32	flag_invio_mqtt	{ get;set; }
		[FieldAttribute("ID_CATEGORIA")]
		public Int32?	id_categoria	{ get;set; }
		/// <summary>
		/// Nullable Int32, as in SelAnagAllarme.
		/// </summary>
		[FieldAttribute("MASK_SOTTOTIPI")]
		public Int32?	mask_sottotipi	{ get;set; }
		/// <summary>
		/// Nullable Int32; otherwise the same type as id_parametro in
		/// SelAnagValoreParametroCondizionante.
		/// </summary>
		[FieldAttribute("ID_PARAMETRO_CONDIZIONANTE")]
		public Int32?	id_parametro_condizionante	{ get;set; }

	}
}
