/*
 * Response carrying setup parameters. Each one pairs a received valore_parametro and its timestamp
 * with a valore_setup and a timestamp of its own, and both timestamps are nullable.
 */
using System;

namespace WebService.Models.WebClient.GetParametriSetupByDispSlave
{
    public class GetParametriSetupByDispSlaveResp
    {
        public RtParametroSetup[] parametri { get; set; }
    }

    public class RtParametroSetup
    {
        public int id_parametro { get; set; }
        public string valore_parametro { get; set; }
        public Nullable<DateTime> ts_ricezione { get; set; }
        public string valore_setup { get; set; }
        public Nullable<DateTime> ts_setup { get; set; }
    }
}
