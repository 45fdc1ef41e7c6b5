using System;
using Newtonsoft.Json;

namespace WebService.Models.WebClient.GetDalveriaLogReq
{
    [JsonObject]
    public class GetDalveriaLogReq
    {
        public DateTime start { get; set; }
        public DateTime end { get; set; }
    }
}
