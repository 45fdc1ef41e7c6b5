/*
 * Request pairing a nullable user id with an array of CategoriaUnitaMisura preferences taken from
 * the AssocCategorieUnitaMisura models.
 */
using System;
using WebService.Models.WebClient.AssocCategorieUnitaMisura;

namespace WebService.Models.WebClient.InsUpdtUnitaMisuraUtente
{
    public class InsUpdtUnitaMisuraUtenteReq
    {
        public Nullable<Int64> id_utente { get; set; }
        public CategoriaUnitaMisura[] preferenze { get; set; }
    }
}
