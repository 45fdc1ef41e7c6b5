/*
 * Machine request in which every field except the description string is nullable, so the id,
 * id_impianto and flag_dismesso can each be left unset.
 */
using System;

namespace WebService.Models.WebClient.InsUpdtMacchina
{
    public class InsUpdtMacchinaReq
    {
        public Nullable<Int64> id { get; set; }
        public string descrizione { get; set; }
        public Nullable<Int64> id_impianto { get; set; }
        public Nullable<int> flag_dismesso { get; set; }
    }
}
