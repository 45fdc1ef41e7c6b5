/*
 * Request with a nullable user id, the current password and the nuova_password.
 */
using System;

namespace WebService.Models.WebClient.UpdatePasswordUtente
{
    public class UpdatePasswordUtenteReq
    {
        public Nullable<Int64> id { get; set; }
        public string password { get; set; }
        public string nuova_password { get; set; }
    }
}
