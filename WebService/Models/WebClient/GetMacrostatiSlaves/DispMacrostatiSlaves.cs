/*
 * Groups slave states per device: a device key plus an array that pairs each integer id_slave with
 * a macrostato value that may be null.
 */
using System;

namespace WebService.Models.WebClient.GetMacrostatiSlaves
{
    public class DispMacrostatiSlaves
    {
        public string matricola_dispositivo { get; set; }
        public Macrostato[] macrostati { get; set; }
    }

    public class Macrostato
    {
        public int id_slave { get; set; }
        public Nullable<int> macrostato { get; set; }
    }
}
