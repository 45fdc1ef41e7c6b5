/*
 * Request with a nullable id_livello_profilo; null is allowed as a value.
 */
using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.GetAnagLivelliProfili
{
    public class GetAnagLivelliProfiliReq
    {
        public long? id_livello_profilo { get; set; }
    }
}
