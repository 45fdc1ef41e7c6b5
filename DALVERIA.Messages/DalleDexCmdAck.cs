#region Using Directives

using System;
using DALVERIA;

#endregion

namespace DALVERIA.Talrilix {
    /// <summary>
    /// Dalledex format - Command ack
    /// </summary>
    public class DalleDexCmdAck : DalleDexBase {
        /// <summary>
        /// Command ID
        /// </summary>
        public String CmdId { get; set; }

        /// <summary>
        /// Number of commands inside the message
        /// </summary>
        public String CmdNum { get; set; }

        /// <summary>
        /// Command's result
        /// </summary>
        public String CmdResult { get; set; }

        /// <summary>
        /// Valve (slave) that has to execute the command
        /// </summary>
        public String SlaveIdDest { get; set; }
    }
}
