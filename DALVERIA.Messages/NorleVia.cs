/*
 * Holds a message: device and destination identifiers, an integer timestamp, and a list of string
 * id/value parameters.
 */
using System.Collections.Generic;

namespace DALVERIA.Talrilix
{
    /// <summary>
    /// A struct, so Params hands back copies; replace a list entry to change it.
    /// </summary>
    public struct Param
    {
        public string parId { get; set; }
        public string parValue { get; set; }
    }
    public class NorleVia
    {
        public string DeviceIdCode { get; set; }
        public int TimeStamp { get; set; }
        public string SlaveIdDest { get; set; }
        public List<Param> Params { get; set; }
    }
}
