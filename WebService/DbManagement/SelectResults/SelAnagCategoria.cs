/*
 * Result row as a DataObject, with each property tagged with its upper-case column name.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagCategoria: DataObject
	{
		[FieldAttribute("ID")]
		public Int32	id	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }
		/// <summary>
		/// Int32, the same type as SelAnagUnitaMisura.id.
		/// </summary>
		[FieldAttribute("ID_UNITA_MISURA_DEFAULT")]
		public Int32	id_unita_misura_default	{ get;set; }

	}
}
