/*
 * One-column DataObject row holding the Int32 value of column NUM.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelCount: DataObject
	{
		[FieldAttribute("NUM")]
		public Int32	num	{ get;set; }

	}
}
