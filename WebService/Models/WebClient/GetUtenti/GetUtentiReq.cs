/*
 * Request with an optional id_livello_profilo, which can be left null to send no level.
 */
using System;

namespace WebService.Models.WebClient.GetUtenti
{
    public class GetUtentiReq
    {
        public Nullable<Int64> id_livello_profilo { get; set; }
    }
}
