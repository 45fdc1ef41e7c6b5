using System;
using DALVERIA;

namespace DALVERIA.Talrilix {
    /// <summary>
    /// Dalledex format - Operation status
    /// </summary>
    public class DalleDexOpStatus : DalleDexBase {
        /// <summary>
        /// I/O extension module diagnostic byte
        /// </summary>
        public String DiagnosticByte { get; set; }

        /// <summary>
        /// Slaves' status
        /// </summary>
        public SlaveStatus[] SlavesStatus { get; set; }

        /// <summary>
        /// Number of Slaves
        /// </summary>
        public Int32 NumOfSlaves { get; set; }
    }

    /// <summary>
    /// Contains a slave's status received by msg
    /// </summary>
    public struct SlaveStatus {
        /// <summary>
        /// As a struct, an element read from SlavesStatus is a copy, so changes must be assigned
        /// through the array index to be kept.
        /// </summary>
        public String slaveId;
        public Int32 slaveOpMacroStatus;
        public String slaveOpStatus;
        public String slaveAlarms;
    }
}
