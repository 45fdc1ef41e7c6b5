/*
 * Response listing users. Each user carries identity fields, a profile level and integer
 * permission and state flags. No password field appears in this model.
 */
using System;

namespace WebService.Models.WebClient.GetUtenti
{
    public class GetUtentiResp
    {
        public Utente[] utenti { get; set; }
    }

    public class Utente
    {
        public Int64 id { get; set; }
        public string username { get; set; }
        public string nome { get; set; }
        public string cognome { get; set; }
        public string email { get; set; }
        public int id_livello_profilo { get; set; }
        /// <summary>
        /// Flags are plain int rather than bool, which follows the flag_ convention used throughout
        /// these models.
        /// </summary>
        public int flag_gest_anagrafiche { get; set; }
        public int flag_gest_comandi { get; set; }
        public int flag_gest_parametri_setup { get; set; }
        public int flag_disabilitato { get; set; }
        public int flag_integrita_dati { get; set; }
    }
}
