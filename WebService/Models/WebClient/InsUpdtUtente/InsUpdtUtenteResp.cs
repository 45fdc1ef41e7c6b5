/*
 * Response returning a nullable user id and a nullable integer err_code.
 */
using System;

namespace WebService.Models.WebClient.InsUpdtUtente
{
    public class InsUpdtUtenteResp
    {
        public Nullable<Int64> id { get; set; }
        public Nullable<Int32> err_code { get; set; }
    }
}
