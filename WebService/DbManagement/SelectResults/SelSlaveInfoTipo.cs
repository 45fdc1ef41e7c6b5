/*
 * Result row as a DataObject with Int32 id_slave and sottotipo_slave and string tipo_slave and
 * firmware; no property carries JsonIgnore.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelSlaveInfoTipo: DataObject
	{
		[FieldAttribute("ID_SLAVE")]
		public Int32	id_slave	{ get;set; }
		[FieldAttribute("TIPO_SLAVE")]
		public String	tipo_slave	{ get;set; }
		[FieldAttribute("SOTTOTIPO_SLAVE")]
		public Int32	sottotipo_slave	{ get;set; }
		[FieldAttribute("FIRMWARE")]
		public String	firmware	{ get;set; }

	}
}
