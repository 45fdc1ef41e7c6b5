using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FenriRio.Core.Logging;


namespace DALVERIA.Engine;

	/// <summary>
	/// Motore di elaborazione: carica il processore (la classe che eredita da ProcessorBase nei DLL
	/// accanto all'engine), avvia i suoi canali di comunicazione e passa al processore i dati ricevuti
	/// </summary>
	public sealed class Engine
	{
		private Version _executableVersion;
		private ProcessorBase _processor;
		private List<CommunicationBase> _channels;
		private NLogLogger _log;


		public Engine(Version executableVersion = null)
		{
			_executableVersion = executableVersion;
			_channels = new List<CommunicationBase>();
			_log = new NLogLogger("engineThread");
		}


		/// <summary>
		/// Cerca nei DLL della cartella dell'engine la prima classe concreta che eredita da ProcessorBase
		/// </summary>
		private ProcessorBase LoadProcessor()
		{
			// Scans the folder holding ProcessorBase's assembly. DLLs that fail to load or list
			// their types are skipped.
			string folder = Path.GetDirectoryName(typeof(ProcessorBase).Assembly.Location);

			foreach (string file in Directory.GetFiles(folder, "*.dll"))
			{
				Type[] types;
				try
				{
					types = Assembly.LoadFrom(file).GetTypes();
				}
				catch (Exception ex)
				{
					_log.Trace("Engine: skipped {0}: {1}", file, ex.Message);
					continue;
				}

				foreach (Type type in types)
				{
					// The first match by file and type order wins, and later ones are ignored.
					// Activator needs a public parameterless constructor.
					if (!type.IsAbstract && typeof(ProcessorBase).IsAssignableFrom(type))
					{
						_log.Info("Engine: loading processor {0} from {1}", type.FullName, file);
						return (ProcessorBase)Activator.CreateInstance(type);
					}
				}
			}

			throw new InvalidOperationException("Engine: no ProcessorBase implementation found in " + folder);
		}


		/// <summary>
		/// Carica il processore e avvia i suoi canali di comunicazione
		/// </summary>
		public void Start()
		{
			_log.Info("Engine: starting, executable version {0}", _executableVersion);

			_processor = LoadProcessor();

			// Channels are created only after OnStart succeeds.
			if (!_processor.OnStart())
				throw new InvalidOperationException("Engine: processor OnStart failed");

			_channels.AddRange(_processor.MakeInputChannels());
			foreach (CommunicationBase channel in _channels)
			{
				channel.Start();
			}
		}


		/// <summary>
		/// Passa al processore i dati ricevuti da ogni canale - ritorna il delay in ms prima della prossima esecuzione
		/// </summary>
		public int Execute()
		{
			foreach (CommunicationBase channel in _channels)
			{
				// A channel's fatal error stops the engine, while per-input errors below are only
				// logged.
				if (channel.FatalException != null)
					throw new InvalidOperationException("Engine: channel " + channel.GetType().Name + " failed: " + channel.FatalException.Message, channel.FatalException);

				foreach (InputData input in channel.Receive())
				{
					try
					{
						// A non-null device id records this input's connection so later commands
						// reach the device.
						string deviceId = _processor.Process(input.Data);
						if (deviceId != null)
							ConnectionsMap.Instance.AddConnection(deviceId, input.Connection);
					}
					catch (Exception ex)
					{
						_log.Error("Engine: input from {0} not processed", input.Connection);
						_log.ErrorException(ex);
					}
				}
			}

			return _processor.LoopDelayMs;
		}


		/// <summary>
		/// Ferma i canali di comunicazione e il processore
		/// </summary>
		public void Stop()
		{
			foreach (CommunicationBase channel in _channels)
			{
				channel.Stop();
			}

			// Null-checked because Stop may run when Start failed before a processor was loaded.
			_processor?.OnStop();
			_log.Info("Engine: stopped");
		}
	}
