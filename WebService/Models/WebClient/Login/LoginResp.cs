/*
 * Login result: the user's id, name and surname, profile level and three permission flags, plus a
 * nullable integer err_code.
 */
using System;

namespace WebService.Models.WebClient.Login
{
    public class LoginResp
    {
        public Int64 id { get; set; }
        public string nome { get; set; }
        public string cognome { get; set; }
        public int id_livello_profilo { get; set; }
        public int flag_gest_anagrafiche { get; set; }
        public int flag_gest_comandi { get; set; }
        public int flag_gest_parametri_setup { get; set; }
        public Nullable<Int32> err_code { get; set; }
    }
}
