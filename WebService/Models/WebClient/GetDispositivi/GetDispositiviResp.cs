/*
 * Response listing devices. Each device carries its string key, name and type, the 64-bit id of
 * its machine, several timestamps and status values.
 */
using System;

namespace WebService.Models.WebClient.GetDispositivi
{
    public class Dispositivo
    {
        public string matricola_dispositivo { get; set; }
        public string nome { get; set; }
        public string tipo_dispositivo { get; set; }
        public Int64 id_macchina { get; set; }
        /// <summary>
        /// Timestamps and the two status codes are nullable, so a device with no recorded
        /// connection or state can carry null here instead of a default value.
        /// </summary>
        public Nullable<DateTime> ts_prima_connessione { get; set; }
        public Nullable<DateTime> ts_ultimo_aggiornamento { get; set; }
        public Nullable<Int32> stato_diagnostico { get; set; }
        public Nullable<Int32> macrostato { get; set; }
        public string stato_operativo { get; set; }
        public Nullable<DateTime> ts_invio_stato { get; set; }
        public Nullable<DateTime> ts_ricezione_stato { get; set; }
        /// <summary>
        /// The flag_ fields are plain integers, so unlike the nullable fields above they always
        /// hold a value.
        /// </summary>
        public Int32 flag_disconnesso { get; set; }
        public Int32 flag_disabilitato { get; set; }
        public int flag_dismesso { get; set; }
    }

    public class GetDispositiviResp
    {
        public Dispositivo[] dispositivi { get; set; }
    }
}
