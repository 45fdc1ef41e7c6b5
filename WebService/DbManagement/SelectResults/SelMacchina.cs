/*
 * Result row as a DataObject; id and id_impianto are Int64, progressivo and flag_dismesso are
 * Int32, and none of them is nullable.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelMacchina: DataObject
	{
		/// <summary>
		/// Int64, the type SelDispositivo.id_macchina also uses.
		/// </summary>
		[FieldAttribute("ID")]
		public Int64	id	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }
		[FieldAttribute("PROGRESSIVO")]
		public Int32	progressivo	{ get;set; }
		[FieldAttribute("ID_IMPIANTO")]
		public Int64	id_impianto	{ get;set; }
		[FieldAttribute("FLAG_DISMESSO")]
		public Int32	flag_dismesso	{ get;set; }

	}
}
