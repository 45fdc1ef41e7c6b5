/*
 * Result row as a DataObject whose JSON form drops matricola_dispositivo but keeps the Int32 ids
 * and the two nullable timestamps.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	[JsonObject]
	public class SelRtAllarme: DataObject
	{
		/// <summary>
		/// JsonIgnore keeps this out of Newtonsoft output, while FieldAttribute still ties it to
		/// its column.
		/// </summary>
		[JsonIgnore]
		[FieldAttribute("MATRICOLA_DISPOSITIVO")]
		public String	matricola_dispositivo	{ get;set; }
		[FieldAttribute("ID_SLAVE")]
		public Int32	id_slave	{ get;set; }
		[FieldAttribute("ID_ALLARME")]
		public Int32	id_allarme	{ get;set; }
		[FieldAttribute("TS_INVIO_INSORGENZA")]
		public DateTime?	ts_invio_insorgenza	{ get;set; }
		[FieldAttribute("TS_RICEZIONE_INSORGENZA")]
		public DateTime?	ts_ricezione_insorgenza	{ get;set; }

	}
}
