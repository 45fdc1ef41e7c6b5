/*
 * Request body naming a device by matricola_dispositivo and, optionally, one slave through a
 * nullable id_slave.
 */
using System;

namespace WebService.Models.WebClient.GetDettaglioByDispSlave
{
    public class GetDettaglioByDispSlaveReq
    {
        public string matricola_dispositivo { get; set; }
        public Nullable<int> id_slave { get; set; }
    }
}
