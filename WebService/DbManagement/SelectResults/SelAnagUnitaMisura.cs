/*
 * Result row as a DataObject; id, nome, sigla and numero_decimali are mapped by FieldAttribute to
 * upper-case columns.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagUnitaMisura: DataObject
	{
		[FieldAttribute("ID")]
		public Int32	id	{ get;set; }
		[FieldAttribute("NOME")]
		public String	nome	{ get;set; }
		[FieldAttribute("SIGLA")]
		public String	sigla	{ get;set; }
		[FieldAttribute("NUMERO_DECIMALI")]
		public Int32	numero_decimali	{ get;set; }

	}
}
