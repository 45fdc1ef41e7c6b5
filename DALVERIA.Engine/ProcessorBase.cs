using System.Collections.Generic;
using System.IO;
using FenriRio.Core.Logging;


namespace DALVERIA.Engine;

	/// <summary>
	/// Classe base per tutti i motori di elaborazione - da questa classe bisogna ereditare
	/// per poter creare il proprio DLL specifico
	/// </summary>
	public abstract class ProcessorBase
	{
		protected NLogLogger _log;
		protected DALVERIAConfiguration _config;
		protected bool _configFileExists;


		/// <summary>
		/// Ritorna il tempo minimo di delay del thread che esegue la logica del processore
		/// </summary>
		public abstract int LoopDelayMs { get; }


		/// <summary>
		/// With a null name no configuration is read and _config stays null. A name that does not
		/// exist falls back to ./talrilix.config, resolved against the current directory.
		/// _configFileExists is then false, so subclasses can tell the two cases apart.
		/// </summary>
		protected ProcessorBase(string configFile = null)
		{
			_log = new NLogLogger("processor");
			_log.Info("--------------------------------------------------");

			if (configFile != null)
			{
				if (File.Exists(configFile))
				{
					_log.Info("Loading configuration from {0}", configFile);
					_config = new DALVERIAConfiguration(configFile);
					_configFileExists = true;
				}
				else
				{
					_log.Info("Configuration values from ./talrilix.config");
					_config = new DALVERIAConfiguration("./talrilix.config");
					_configFileExists = false;
				}
			}
		}


		/// <summary>
		/// Ritorna tutti i sottosistemi di comunicazione gestiti da questo processore
		/// </summary>
		public abstract IEnumerable<CommunicationBase> MakeInputChannels();


		/// <summary>
		/// Elabora il contenuto dell'input ed effettua le operazioni richieste -
		/// ritorna l'output da inviare sul socket
		/// </summary>
		public abstract string Process(object input);


		/// <summary>
		/// Metodo invocato all'avvio dell'engine
		/// </summary>
		public virtual bool OnStart()
		{
			return true;
		}


		/// <summary>
		/// Metodo invocato alla chiusura dell'engine
		/// </summary>
		public virtual void OnStop()
		{

		}
	}
