/*
 * Links an optional id_categoria to an optional id_unita_misura; either one may be null.
 */
namespace WebService.Models.WebClient.AssocCategorieUnitaMisura
{
    public class CategoriaUnitaMisura
    {
        public int? id_categoria { get; set; }
        public int? id_unita_misura { get; set; }
    }
}
