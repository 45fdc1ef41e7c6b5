/*
 * Result row as a DataObject; it adds an Int64 id_utente, the type of SelUtente.id, to the two
 * Int32 ids of SelAssocCategoriaUnitaMisura.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelAssocUtenteCategoriaUnitaMisura: DataObject
	{
		[FieldAttribute("ID_UTENTE")]
		public Int64	id_utente	{ get;set; }
		[FieldAttribute("ID_CATEGORIA")]
		public Int32	id_categoria	{ get;set; }
		[FieldAttribute("ID_UNITA_MISURA")]
		public Int32	id_unita_misura	{ get;set; }

	}
}
