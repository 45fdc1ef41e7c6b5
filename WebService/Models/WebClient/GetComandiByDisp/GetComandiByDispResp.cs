/*
 * Response that wraps an array of RtComando records. Each record has an integer progr_comando, the
 * device matricola, id_comando, an integer id_slave, five string parameters, a 64-bit id_utente
 * and a cod_esito string. ts_invio and ts_ack are nullable timestamps, so either can be missing.
 */
using System;

namespace WebService.Models.WebClient.GetComandiByDisp
{
    public class GetComandiByDispResp
    {
        public RtComando[] comandi { get; set; }
    }

    public class RtComando
    {
        public int progr_comando { get; set; }
        public string matricola_dispositivo { get; set; }
        public string id_comando { get; set; }
        public int id_slave { get; set; }
        public string param_1 { get; set; }
        public string param_2 { get; set; }
        public string param_3 { get; set; }
        public string param_4 { get; set; }
        public string param_5 { get; set; }
        public long id_utente { get; set; }
        public string cod_esito { get; set; }
        public DateTime? ts_invio { get; set; }
        public DateTime? ts_ack { get; set; }
    }
}
