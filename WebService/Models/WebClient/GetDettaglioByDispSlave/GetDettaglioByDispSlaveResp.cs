/*
 * Response combining one operating-state record with arrays of variables and alarms for the
 * requested device and slave.
 */
namespace WebService.Models.WebClient.GetDettaglioByDispSlave
{
    public class GetDettaglioByDispSlaveResp
    {
        public RtStatoOperativo stato_operativo { get; set; }
        public RtVariabile[] variabili { get; set; }
        public RtAllarme[] allarmi { get; set; }
    }
}
