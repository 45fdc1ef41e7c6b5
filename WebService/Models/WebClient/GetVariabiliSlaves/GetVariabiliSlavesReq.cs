/*
 * Request naming one device and, for each slave, the array of variable ids to read, so a single
 * call can cover several slaves.
 */
namespace WebService.Models.WebClient.GetVariabiliSlaves
{
    public class GetVariabiliSlavesReq
    {
        public string matricola_dispositivo { get; set; }
        public VariabiliSlave[] slaves { get; set; }
    }

    public class VariabiliSlave
    {
        public int id_slave { get; set; }
        public int[] id_variabili { get; set; }
    }
}
