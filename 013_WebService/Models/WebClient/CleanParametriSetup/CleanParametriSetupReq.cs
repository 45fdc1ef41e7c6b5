using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.CleanPatametriSetup
{
    public class CleanPatametriSetupReq
    {
        public string DeviceIdCode { get; set; }
        public string SlaveIdDest { get; set; }
    }
}
