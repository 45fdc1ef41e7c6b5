/*
 * Response that mirrors the request shape: for each slave id, an array of RtVariabile reused from
 * the GetDettaglioByDispSlave namespace.
 */
namespace WebService.Models.WebClient.GetVariabiliSlaves
{
    public class GetVariabiliSlavesResp
    {
        public RtVariabiliSlave[] slaves { get; set; }
    }

    public class RtVariabiliSlave
    {
        public int id_slave { get; set; }
        public GetDettaglioByDispSlave.RtVariabile[] variabili { get; set; }
    }
}
