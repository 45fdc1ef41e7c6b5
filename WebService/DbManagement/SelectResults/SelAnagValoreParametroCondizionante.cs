/*
 * Result row as a DataObject mapping eight columns through FieldAttribute; it repeats the
 * fattore_divisione, numero_decimali, unita_misura, val_min and val_max columns of
 * SelAnagParametroSetup.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagValoreParametroCondizionante: DataObject
	{
		[FieldAttribute("ID_TIPO_DISPOSITIVO_O_SLAVE")]
		public String	id_tipo_dispositivo_o_slave	{ get;set; }
		[FieldAttribute("ID_PARAMETRO")]
		public Int32	id_parametro	{ get;set; }
		/// <summary>
		/// Int32 here, while SelRtParametroSetup.valore_parametro is a string.
		/// </summary>
		[FieldAttribute("VALORE_PARAMETRO")]
		public Int32	valore_parametro	{ get;set; }
		[FieldAttribute("FATTORE_DIVISIONE")]
		public Int32	fattore_divisione	{ get;set; }
		[FieldAttribute("NUMERO_DECIMALI")]
		public Int32	numero_decimali	{ get;set; }
		[FieldAttribute("UNITA_MISURA")]
		public String	unita_misura	{ get;set; }
		/// <summary>
		/// Both bounds are nullable, so either can be absent.
		/// </summary>
		[FieldAttribute("VAL_MIN")]
		public Int32?	val_min	{ get;set; }
		[FieldAttribute("VAL_MAX")]
		public Int32?	val_max	{ get;set; }

	}
}
