/*
 * Groups the Slave records declared in GetSlavesResp under a single device key.
 */
namespace WebService.Models.WebClient.GetSlaves
{
    public class DispSlaves
    {
        public string matricola_dispositivo { get; set; }
        public Slave[] slaves { get; set; }
    }
}
