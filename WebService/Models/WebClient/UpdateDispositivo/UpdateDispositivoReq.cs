/*
 * Request for a device identified by matricola_dispositivo. The name, machine id and both flags
 * are separate fields, and the last three may each be null.
 */
using System;

namespace WebService.Models.WebClient.UpdateDispositivo
{
    public class UpdateDispositivoReq
    {
        public string matricola_dispositivo { get; set; }
        public string nome { get; set; }
        public Nullable<Int64> id_macchina { get; set; }
        public Nullable<Int32> flag_disabilitato { get; set; }
        public Nullable<Int32> flag_dismesso { get; set; }
    }
}
