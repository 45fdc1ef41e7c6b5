using System.IO;
using FenriRio.Core.Configuration;


namespace DALVERIA.Engine;

    /// <summary>
    /// XmlConfiguration composite interno per DALVERIA - gestisce il file xml con i parametri 
    /// di configurazione del motore
    /// </summary>
    public class DALVERIAConfiguration : XmlConfiguration
    {
        /// <summary>
        /// Relative names resolve against the working directory, not the executable's folder;
        /// absolute names pass through Path.Combine unchanged.
        /// </summary>
        internal DALVERIAConfiguration(string configFile) : base(Path.Combine(Directory.GetCurrentDirectory(), configFile)) { }

        protected override void CompleteConfiguration()
        {
        }
    }
