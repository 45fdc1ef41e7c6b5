/*
 * Response that wraps an array of Variabile records. Each record has a description, unit,
 * representation id, fattore_divisione, numero_decimali, profile level, display order and
 * mod_visualizzazione. Its nullable fields are the val_min and val_max bounds, id_categoria,
 * mask_sottotipi and id_parametro_condizionante, so each can be absent. The last of these can link
 * a variable to a conditioning parameter id.
 */
namespace WebService.Models.WebClient.GetAnagVariabili
{
    public class GetAnagVariabiliResp
    {
        public Variabile[] variabili { get; set; }
    }

    public class Variabile
    {
        public string id_tipo_dispositivo_o_slave { get; set; }
        public int id_variabile { get; set; }
        public string descrizione { get; set; }
        public string unita_misura { get; set; }
        public int id_rappresentazione { get; set; }
        public int fattore_divisione { get; set; }
        public int numero_decimali { get; set; }
        public int livello_profilo { get; set; }
        public int ordine_visualizzazione { get; set; }
        public int mod_visualizzazione { get; set; }  //0= visibile sempre, 1=visibile se non nascosta, 2= visibile se slave manager
        public int? val_min { get; set; }
        public int? val_max { get; set; }
        public int? id_categoria { get; set; }
        public int? mask_sottotipi { get; set; }
        public int? id_parametro_condizionante { get; set; }
    }
}
