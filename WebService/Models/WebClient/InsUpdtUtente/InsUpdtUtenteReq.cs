/*
 * User request carrying credentials, identity fields, a profile level and permission flags. The
 * id, level and flags are all nullable, so each can be left unset.
 */
using System;

namespace WebService.Models.WebClient.InsUpdtUtente
{
    public class InsUpdtUtenteReq
    {
        public Nullable<Int64> id { get; set; }
        public string username { get; set; }
        /// <summary>
        /// The password travels as a plain string, and this model applies no transformation to it.
        /// </summary>
        public string password { get; set; }
        public string nome { get; set; }
        public string cognome { get; set; }
        public string email { get; set; }
        public Nullable<Int32> id_livello_profilo { get; set; }
        public Nullable<Int32> flag_gest_anagrafiche { get; set; }
        public Nullable<Int32> flag_gest_comandi { get; set; }
        public Nullable<Int32> flag_gest_parametri_setup { get; set; }
        public Nullable<Int32> flag_disabilitato { get; set; }
    }
}
