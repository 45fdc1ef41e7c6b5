/*
 * Lazily created singleton over an XML configuration file. The first access to Instance loads
 * Utils.CONFIG_FILE when that file exists, and otherwise loads Utils.CONFIG_DEF_FILE. GetValue
 * then turns string entries into typed values, falling back to a default.
 */
using System;
using System.IO;
using FenriRio.Core.Configuration;
using FenriRio.Core.Logging;

namespace WebService.Utilities
{
    /// <summary>
    /// Contiene i parametri in un file .xml
    /// </summary>
    public class Configuration : XmlConfiguration
    {

        #region Singleton members

        static Configuration _instance;
        static public Configuration Instance
        {
            get
            {
                // The file choice is made only once; later changes to the files are not picked up
                // by this instance.
                if (_instance == null)
                {
					FileInfo fileConfig = new FileInfo(Utils.CONFIG_FILE);
					if(fileConfig.Exists)
					{
                        _instance = new Configuration(Utils.CONFIG_FILE);
					}
					else
					{
                        _instance = new Configuration(Utils.CONFIG_DEF_FILE);
					}
                }
                return _instance;
            }
        }

        #endregion

        private Configuration(string configFileName) : base(configFileName)
        {
            Console.WriteLine("CONFIG_FILE: " + configFileName);
        }

        //Non fa nulla
        protected override void CompleteConfiguration() { }


        /// <summary>
        /// Converts the entry with Convert.ChangeType and returns defaultValue when conversion
        /// fails. For example, GetValue(key, 5000) returns 8080 for "8080" and 5000 for "abc". An
        /// exception raised by this[key] itself is not caught here.
        /// </summary>
        public T GetValue<T>(string key, T defaultValue)
        {
            T value = defaultValue;

            string strValue = this[key].Value;
            try
            {
                value = (T)Convert.ChangeType(strValue, typeof(T));
            }
            catch
            {

            }

            return value;
        }
    }
}
