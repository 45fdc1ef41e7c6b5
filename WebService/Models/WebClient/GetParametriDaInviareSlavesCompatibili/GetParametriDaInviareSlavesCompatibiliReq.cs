/*
 * Request that names a device by matricola_dispositivo and one of its slaves by slave_id.
 */
namespace WebService.Models.WebClient.GetParametriDaInviareSlavesCompatibili
{
	public class GetParametriDaInviareSlavesCompatibiliReq
	{
		public string matricola_dispositivo { get; set; }
		public int slave_id { get; set; }
    }
}
