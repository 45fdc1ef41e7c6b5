/*
 * One-column DataObject row holding the Int64 value of column ID.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelRowid: DataObject
	{
		[FieldAttribute("ID")]
		public Int64	id	{ get;set; }

	}
}
