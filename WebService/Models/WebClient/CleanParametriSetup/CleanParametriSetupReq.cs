/*
 * Request that names a device by DeviceIdCode and a target slave by SlaveIdDest, both as plain
 * strings.
 */
using System.ComponentModel.DataAnnotations;

namespace WebService.Models.WebClient.CleanParametriSetup
{
    public class CleanParametriSetupReq
    {
        public string DeviceIdCode { get; set; }
        public string SlaveIdDest { get; set; }
    }
}
