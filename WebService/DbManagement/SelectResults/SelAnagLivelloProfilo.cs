/*
 * Two-column result row as a DataObject; the Int64 id and the string descrizione are mapped by
 * FieldAttribute.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagLivelloProfilo: DataObject
	{
		[FieldAttribute("ID")]
		public Int64	id	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }

	}
}
