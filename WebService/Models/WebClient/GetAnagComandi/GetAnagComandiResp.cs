/*
 * Response that wraps an array of Comando records. Each record carries a string id_comando, a
 * description, help text, an integer flag_in_manuale and a string id_tipo_slave. Its id_variabile
 * is nullable, so a command may have no variable attached.
 */
namespace WebService.Models.WebClient.GetAnagComandi
{
    public class Comando
    {
        public string id_comando { get; set; }
        public string descrizione { get; set; }
        public string help { get; set; }
        public int flag_in_manuale { get; set; }
        public string id_tipo_slave { get; set; }
        public int? id_variabile { get; set; }
    }

    public class GetAnagComandiResp
    {
        public Comando[] comandi { get; set; }
    }
}
