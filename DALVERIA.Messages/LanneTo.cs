/*
 * Plain data object carrying a command and its parameters, tagged with user, device and timestamp;
 * it holds no logic.
 */
using System.Collections.Generic;
namespace DALVERIA.Talrilix {
    public class LanneTo
    {

        public string UserIdCode {get;set;}
        public string DeviceIdCode {get; set;}
        public int TimeStamp {get; set;}
        public string SlaveIdDest {get;set;}
        public string CmdId {get; set;}
        public string CmdNum {get; set;}
        /// <summary>
        /// Starts as null because nothing initializes it.
        /// </summary>
        public List<string> CmdParams { get; set; }
  
    }
}
