/*
 * Describes one slave by its id, tipo, sottotipo and firmware string, and is reused by the
 * compatible-slaves response.
 */
namespace WebService.Models.WebClient.GetParametriDaInviareSlavesCompatibili
{
	public class SlaveInfoTipo
	{
		public int id_slave { get; set; }
		public string tipo_slave { get; set; }
		public int sottotipo_slave { get; set; }
		public string firmware { get; set; }
    }
}
