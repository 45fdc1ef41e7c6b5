/*
 * Request naming a device and a nullable id_slave together with a new nome.
 */
using System;

namespace WebService.Models.WebClient.UpdateSlave
{
    public class UpdateSlaveReq
    {
        public string matricola_dispositivo { get; set; }
        public Nullable<System.Int32> id_slave { get; set; }
        public string nome { get; set; }
    }
}
