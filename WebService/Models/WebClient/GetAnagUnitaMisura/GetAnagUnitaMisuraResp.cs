/*
 * Response that wraps an array of UnitaMisura records, each with an integer id, nome, sigla and
 * numero_decimali.
 */
namespace WebService.Models.WebClient.GetAnagUnitaMisura
{
    public class GetAnagUnitaMisuraResp
    {
        public UnitaMisura[] unita{ get; set; }
    }

    public class UnitaMisura
    {
        public int id { get; set; }
        public string nome { get; set; }
        public string sigla { get; set; }
        public int numero_decimali { get; set; }
    }
}
