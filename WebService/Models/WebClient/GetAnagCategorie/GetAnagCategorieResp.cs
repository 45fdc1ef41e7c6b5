/*
 * Response that wraps an array of Categoria records, each with an integer id, a description and a
 * default id_unita_misura.
 */
namespace WebService.Models.WebClient.GetAnagCategorie
{
    public class Categoria
    {
        public int id { get; set; }
        public string descrizione { get; set; }
        public int id_unita_misura_default { get; set; }
    }

    public class GetAnagCategorieResp
    {
        public Categoria[] categorie { get; set; }
    }
}
