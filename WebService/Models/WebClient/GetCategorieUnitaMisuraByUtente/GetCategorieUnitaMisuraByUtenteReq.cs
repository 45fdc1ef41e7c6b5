/*
 * Request with a nullable id_utente; null is allowed as a value.
 */
using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.GetCategorieUnitaMisuraByUtente
{
    public class GetCategorieUnitaMisuraByUtenteReq
    {
        public long? id_utente { get; set; }
    }
}
