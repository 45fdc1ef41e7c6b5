/*
 * Extends DalleDexBase with an array of slave parameters and a destination slave id.
 */
using DALVERIA.Talrilix;

namespace WebService.Models.Dalveria
{
    public class WsDalleDexParAck: DalleDexBase
    {
        public WsSlaveParameters[] SlavePars { get; set; }
        public string SlaveIdDest { get; set; }

    }
    
}
