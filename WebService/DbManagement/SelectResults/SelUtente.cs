/*
 * Result row as a DataObject with twelve properties, each mapped by FieldAttribute; the id is
 * Int64 and the level and flag columns are Int32.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
	public class SelUtente: DataObject
	{
		/// <summary>
		/// Int64, the type id_utente has in SelRtComando, SelRtLockDispositivo and
		/// SelAssocUtenteCategoriaUnitaMisura.
		/// </summary>
		[FieldAttribute("ID")]
		public Int64	id {get;set;}
		[FieldAttribute("USERNAME")]
		public String	username {get;set;}
		[FieldAttribute("PASSWORD")]
		public String	password {get;set;}
		[FieldAttribute("NOME")]
		public String	nome {get;set;}
		[FieldAttribute("COGNOME")]
		public String	cognome {get;set;}
		[FieldAttribute("EMAIL")]
		public String	email {get;set;}
		[FieldAttribute("ID_LIVELLO_PROFILO")]
		public Int32	id_livello_profilo {get;set;}
		[FieldAttribute("FLAG_GEST_ANAGRAFICHE")]
		public Int32	flag_gest_anagrafiche {get;set;}
		[FieldAttribute("FLAG_GEST_COMANDI")]
		public Int32	flag_gest_comandi {get;set;}
		[FieldAttribute("FLAG_GEST_PARAMETRI_SETUP")]
		public Int32	flag_gest_parametri_setup {get;set;}
		[FieldAttribute("FLAG_DISABILITATO")]
		public Int32	flag_disabilitato {get;set;}
		/// <summary>
		/// Held as a string; this class does not compute or check it.
		/// </summary>
		[FieldAttribute("COD_INTEGRITA")]
		public String	cod_integrita {get;set;}

	}
}
