/*
 * Response that wraps an array of ParametroSetup records, one per setup parameter of a device or
 * slave type. Each record carries display data: description, help, unit, representation id,
 * fattore_divisione, numero_decimali, profile level and display order. Its bounds val_min and
 * val_max are nullable, as are nascondi_min_max and id_categoria, so any of them can be missing.
 * campi_bitmask is a free string.
 */
namespace WebService.Models.WebClient.GetAnagParametriSetup
{
    public class GetAnagParametriSetupResp
    {
        public ParametroSetup[] parametri { get; set; }
    }

    public class ParametroSetup
    {
        public string id_tipo_dispositivo_o_slave { get; set; }
        public int id_parametro_setup { get; set; }
        public string descrizione { get; set; }
        public string help { get; set; }
        public string unita_misura { get; set; }
        public int? nascondi_min_max { get; set; }
        public int id_rappresentazione { get; set; }
        public int fattore_divisione { get; set; }
        public int numero_decimali { get; set; }
        public int livello_profilo { get; set; }
        public int ordine_visualizzazione { get; set; }
        public int? val_min { get; set; }
        public int? val_max { get; set; }
        public string campi_bitmask { get; set; }
        public int? id_categoria { get; set; }
    }
}
