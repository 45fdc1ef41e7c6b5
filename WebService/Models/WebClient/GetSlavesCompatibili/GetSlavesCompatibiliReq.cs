/*
 * Request that identifies a device by matricola_dispositivo and a slave by slave_id.
 */
namespace WebService.Models.WebClient.GetSlavesCompatibili
{
	public class GetSlavesCompatibiliReq
	{
		public string matricola_dispositivo { get; set; }
		public int slave_id { get; set; }
	}
}
