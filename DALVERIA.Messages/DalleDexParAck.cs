#region Using Directives

using System;
using DALVERIA;

#endregion

namespace DALVERIA.Talrilix {
    /// <summary>
    /// Dalledex format - Parameters ack
    /// </summary>
    public class DalleDexParAck : DalleDexBase {
        /// <summary>
        /// Slaves' list
        /// </summary>
        public SlaveParameters[] SlavePars { get; set; }
    }

    /// <summary>
    /// Contains a slave's parameters received by msg
    /// </summary>
    public struct SlaveParameters {
        public String slaveId;
        /// <summary>
        /// Null in a default SlaveParameters, such as a fresh SlavePars element, so check before
        /// iterating.
        /// </summary>
        public Param[] parameters;
    }
}
