/*
 * Response listing devices with their slaves. Each Slave holds an integer id, a type, a name and a
 * nullable last-update timestamp.
 */
using System;

namespace WebService.Models.WebClient.GetSlaves
{
    public class GetSlavesResp
    {
        public DispSlaves[] dispositivi { get; set; }
    }

    public class Slave
    {
        public int id_slave { get; set; }
        public string tipo_slave { get; set; }
        public Nullable<System.DateTime> ts_ultimo_aggiornamento { get; set; }
        public string nome { get; set; }
    }
}
