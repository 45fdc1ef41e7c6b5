/*
 * Request holding a single non-nullable 64-bit id_configurazione, which defaults to 0 when not
 * set.
 */
using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.DelConfigurazioneById
{
    public class DelConfigurazioneByIdReq
    {
        public long id_configurazione { get; set; }
    }
}
