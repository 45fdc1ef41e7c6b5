/*
 * Response whose only content is a nullable integer err_code.
 */
using System;

namespace WebService.Models.WebClient.UpdatePasswordUtente
{
    public class UpdatePasswordUtenteResp
    {
        public Nullable<int> err_code { get; set; }
    }
}
