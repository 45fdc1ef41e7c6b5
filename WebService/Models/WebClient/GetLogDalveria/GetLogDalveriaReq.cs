/*
 * Request body made of two DateTime bounds, start and end, marked with the Newtonsoft.Json
 * JsonObject attribute.
 */
using System;
using Newtonsoft.Json;

namespace WebService.Models.WebClient.GetLogDalveria
{
    [JsonObject]
    public class GetLogDalveriaReq
    {
        public DateTime start { get; set; }
        public DateTime end { get; set; }
    }
}
