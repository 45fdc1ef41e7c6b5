#region Using Directives

using System;

#endregion

namespace DALVERIA.Talrilix {
    /// <summary>
    /// Base class for Dalledex format
    /// </summary>
    public class DalleDexBase {
        /// <summary>
        /// Device ID
        /// </summary>
        public String DeviceIdCode { get; set; }

        /// <summary>
        /// Length of msg
        /// </summary>
        public Int32 BodyLength { get; set; }

        /// <summary>
        /// Timestamp of msg
        /// </summary>
        public Int32 TimeStamp { get; set; }
    }
}
