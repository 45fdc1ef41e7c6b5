/*
 * Response wrapping one DispMacrostatiSlaves entry per device.
 */
namespace WebService.Models.WebClient.GetMacrostatiSlaves
{
    public class GetMacrostatiSlavesResp
    {
        public DispMacrostatiSlaves[] dispositivi { get; set; }
    }
}
