/*
 * Request selecting one variable by device key, slave id and variable id. Both ids are nullable.
 */
using System;

namespace WebService.Models.WebClient.GetVariabileRicevuta
{
    public class GetVariabileRicevutaReq
    {
        public string matricola_dispositivo { get; set; }
        public Nullable<int> id_slave { get; set; }
        public Nullable<int> id_variabile { get; set; }
    }
}
