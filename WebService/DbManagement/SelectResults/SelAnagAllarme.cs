/*
 * Result row as a DataObject: each property carries a FieldAttribute with its column name in upper
 * case.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagAllarme: DataObject
	{
		[FieldAttribute("ID_TIPO_DISPOSITIVO_O_SLAVE")]
		public String	id_tipo_dispositivo_o_slave	{ get;set; }
		[FieldAttribute("ID_ALLARME")]
		public Int32	id_allarme	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }
		[FieldAttribute("GRAVITA")]
		public Int32	gravita	{ get;set; }
		/// <summary>
		/// The only nullable integer in this class, so it can be null while the others cannot.
		/// </summary>
		[FieldAttribute("MASK_SOTTOTIPI")]
		public Int32?	mask_sottotipi	{ get;set; }

	}
}
