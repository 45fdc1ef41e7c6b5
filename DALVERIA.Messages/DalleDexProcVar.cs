#region Using Directives

using System;
using DALVERIA;

#endregion

namespace DALVERIA.Talrilix {
    /// <summary>
    /// Dalledex format - Process variables
    /// </summary>
    public class DalleDexProcVar : DalleDexBase {
        /// <summary>
        /// Slaves' list
        /// </summary>
        public SlaveVariables[] SlaveVars { get; set; }

        /// <summary>
        /// Number of slaves
        /// </summary>
        public Int32 NumOfSlaves { get; set; }
    }

    /// <summary>
    /// Contains a slave's variables received by msg
    /// </summary>
    public struct SlaveVariables {
        /// <summary>
        /// Three-digit id taken from the start of a PROC_VAR slave block.
        /// </summary>
        public String slaveId;
        /// <summary>
        /// One entry per id=value pair; null when that block failed to parse.
        /// </summary>
        public Variable[] variables;
    }

    /// <summary>
    /// Contains a variable received by msg
    /// </summary>
    public struct Variable {
        public String varId;
        public String varValue;
    }
}
