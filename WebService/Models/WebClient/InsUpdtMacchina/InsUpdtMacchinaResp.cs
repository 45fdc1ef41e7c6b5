/*
 * Response returning the machine call's id as a nullable 64-bit value.
 */
using System;

namespace WebService.Models.WebClient.InsUpdtMacchina
{
    public class InsUpdtMacchinaResp
    {
        public Nullable<Int64> id { get; set; }
    }
}
