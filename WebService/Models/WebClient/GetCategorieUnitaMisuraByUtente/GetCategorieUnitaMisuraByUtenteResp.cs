/*
 * Response that wraps an array of CategoriaUnitaMisura pairs under the name preferenze.
 */
namespace WebService.Models.WebClient.GetCategorieUnitaMisuraByUtente
{
    public class GetCategorieUnitaMisuraByUtenteResp
    {
        public AssocCategorieUnitaMisura.CategoriaUnitaMisura[] preferenze { get; set; }
    }
}
