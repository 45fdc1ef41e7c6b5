/*
 * Request holding one string id_tipo_dispositivo_o_slave, with no validation attributes applied.
 */
using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.GetAnagParametriSetup
{
    public class GetAnagParametriSetupReq
    {
        public string id_tipo_dispositivo_o_slave { get; set; }
    }
}
