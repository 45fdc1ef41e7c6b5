/*
 * Result row as a DataObject; the string id_tipo, the Int32 id_sottotipo and descrizione are
 * mapped by FieldAttribute.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagSottotipoDispSlave: DataObject
	{
		[FieldAttribute("ID_TIPO")]
		public String	id_tipo	{ get;set; }
		[FieldAttribute("ID_SOTTOTIPO")]
		public Int32	id_sottotipo	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }

	}
}
