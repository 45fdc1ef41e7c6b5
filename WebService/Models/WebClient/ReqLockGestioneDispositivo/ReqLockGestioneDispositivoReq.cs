/*
 * Request naming a device, together with a nullable user id and a nullable integer flag_chiudi.
 */
using System;

namespace WebService.Models.WebClient.ReqLockGestioneDispositivo
{
    public class ReqLockGestioneDispositivoReq
    {
        public string matricola_dispositivo { get; set; }
        public Nullable<Int64> id_utente { get; set; }
        public Nullable<Int32> flag_chiudi { get; set; }
    }
}
