/*
 * Response with a nullable flag_esito plus username, name, surname and email strings describing
 * one user.
 */
using System;

namespace WebService.Models.WebClient.ReqLockGestioneDispositivo
{
    public class ReqLockGestioneDispositivoResp
    {
        public Nullable<Int32> flag_esito { get; set; }
        public string username { get; set; }
        public string nome { get; set; }
        public string cognome { get; set; }
        public string email { get; set; }
    }
}
