/*
 * Request holding one string id_tipo_dispositivo, with no validation attributes applied.
 */
using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.GetAnagComandi
{
    public class GetAnagComandiReq
    {
        public string id_tipo_dispositivo { get; set; }
    }

}
