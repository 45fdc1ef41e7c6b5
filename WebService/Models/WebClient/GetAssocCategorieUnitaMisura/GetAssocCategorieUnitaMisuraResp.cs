/*
 * Response that wraps an array of CategoriaUnitaMisura pairs under the name assoc.
 */
namespace WebService.Models.WebClient.GetAssocCategorieUnitaMisura
{
    public class GetAssocCategorieUnitaMisuraResp
    {
        public AssocCategorieUnitaMisura.CategoriaUnitaMisura[] assoc { get; set; }
    }
}
