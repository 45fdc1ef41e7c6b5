/*
 * Response listing machines. Each machine has a 64-bit id, a description, the 64-bit id_impianto
 * it belongs to and an integer flag_dismesso.
 */
using System;

namespace WebService.Models.WebClient.GetMacchine
{
    public class GetMacchineResp
    {
        public Macchina[] macchine { get; set; }
    }

    public class Macchina
    {
        public Int64 id { get; set; }
        public string descrizione { get; set; }
        public Int64 id_impianto { get; set; }
        public int flag_dismesso { get; set; }
    }
}
