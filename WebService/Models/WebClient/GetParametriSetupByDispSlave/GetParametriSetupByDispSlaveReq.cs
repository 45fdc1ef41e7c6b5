/*
 * Request naming a device by matricola_dispositivo and an optional id_slave whose setup parameters
 * are wanted.
 */
using System;

namespace WebService.Models.WebClient.GetParametriSetupByDispSlave
{
    public class GetParametriSetupByDispSlaveReq
    {
        public string matricola_dispositivo { get; set; }
        public Nullable<int> id_slave { get; set; }
    }
}
