/*
 * Response returning a single nullable 64-bit id.
 */
using System;

namespace WebService.Models.WebClient.InsUpdtConfigurazione
{
    public class InsUpdtConfigurazioneResp
    {
        public Nullable<Int64> id { get; set; }
    }
}
