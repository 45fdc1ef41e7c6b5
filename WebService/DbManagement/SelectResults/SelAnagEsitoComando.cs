/*
 * Two-column result row as a DataObject; both properties are strings mapped by FieldAttribute.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagEsitoComando: DataObject
	{
		[FieldAttribute("COD")]
		public String	cod	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }

	}
}
