/*
 * Defines three record types used for per-device or per-slave detail. RtAllarme pairs an alarm id
 * with nullable send and receive timestamps. RtStatoOperativo holds a nullable stato_diagnostico,
 * a nullable macrostato, a string stato_operativo and nullable timestamps. RtVariabile holds a
 * variable id, its value as a string, and nullable timestamps.
 */
using System;

namespace WebService.Models.WebClient.GetDettaglioByDispSlave
{
    public class RtAllarme
    {
        public int id_allarme { get; set; }
        public DateTime? ts_invio_insorgenza { get; set; }
        public DateTime? ts_ricezione_insorgenza { get; set; }
    }

    public class RtStatoOperativo
    {
        public int? stato_diagnostico { get; set; }
        public int? macrostato { get; set; }
        public string stato_operativo { get; set; }
        public DateTime? ts_invio { get; set; }
        public DateTime? ts_ricezione { get; set; }
    }

    public class RtVariabile
    {
        public int id_variabile { get; set; }
        public string valore_variabile { get; set; }
        public DateTime? ts_invio { get; set; }
        public DateTime? ts_ricezione { get; set; }
    }
}
