using System;

namespace WebService.Models.WebClient.InsUpdtConfiguarzione
{
    public class InsUpdtConfigurazioneResp
    {
        public Nullable<Int64> id { get; set; }
    }
}
