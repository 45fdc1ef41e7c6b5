/*
 * Request naming a device by matricola_dispositivo, with an optional num_comandi that may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.GetComandiByDisp
{
    public class GetComandiByDispReq
    {
        public string matricola_dispositivo { get; set; }
        public int? num_comandi { get; set; }
    }
}
