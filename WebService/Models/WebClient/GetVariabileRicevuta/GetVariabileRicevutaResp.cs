/*
 * Response giving one variable's value as a string, plus nullable send and receive timestamps.
 */
using System;

namespace WebService.Models.WebClient.GetVariabileRicevuta
{
    public class GetVariabileRicevutaResp
    {
        public int id_variabile { get; set; }
        public string valore_variabile { get; set; }
        public Nullable<DateTime> ts_invio { get; set; }
        public Nullable<DateTime> ts_ricezione { get; set; }
    }
}
