/*
 * Result row as a DataObject with three string properties, each mapped by FieldAttribute to its
 * column.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAnagStatoOperativo: DataObject
	{
		[FieldAttribute("ID_TIPO_DISPOSITIVO_O_SLAVE")]
		public String	id_tipo_dispositivo_o_slave	{ get;set; }
		/// <summary>
		/// A string, the same type as stato_operativo in SelDispositivo and SelStatoOperativoSlave.
		/// </summary>
		[FieldAttribute("ID_STATO_OPERATIVO")]
		public String	id_stato_operativo	{ get;set; }
		[FieldAttribute("DESCRIZIONE")]
		public String	descrizione	{ get;set; }

	}
}
