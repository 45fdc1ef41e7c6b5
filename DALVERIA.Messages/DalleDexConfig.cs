#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace DALVERIA.Talrilix {
    /// <summary>
    /// Dalledex format - Configuration
    /// </summary>
    public class DalleDexConfig : DalleDexBase {
        /// <summary>
        /// Device type
        /// </summary>
        public String DeviceType { get; set; }

        /// <summary>
        /// Package's type for each Slaves
        /// </summary>
        public List<String> SlavesType { get; set; }

        /// <summary>
        /// Number of slaves
        /// </summary>
        public Int32 NumOfSlaves { get; set; }
    }
}
