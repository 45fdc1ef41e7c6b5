/*
 * Result row as a DataObject with a string versione_db, a nullable DateTime ts and a string
 * descrizione.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelVersioneDb: DataObject
	{
		[FieldAttribute("VERSIONE_DB")]
		public String	versione_db	{ get;set; }
		[FieldAttribute("TS")]
		public DateTime?	ts	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }

	}
}
