using System;
using System.Threading;
using FenriRio.Core.Logging;


namespace DALVERIA.Engine;

	/// <summary>
	/// Classe che gestisce il thread di esecuzione del processore/motore di elaborazione -
	/// di fatto costituisce un choke point per il controllo di gestione della libreria
	/// </summary>
	public sealed class EngineThread
	{
        private Engine _engine;
        private Thread _thread;
        /// <summary>
        /// Stop waits at most this long for ServiceMain to return; after that Stop returns while
        /// the thread may still be running.
        /// </summary>
        private static readonly TimeSpan CLOSE_GRACE_PERIOD = TimeSpan.FromSeconds(10d);
        private ManualResetEvent _shutdownEvent;
        private NLogLogger _log;


        /// <summary>
        /// Indica se il thread è avviato
        /// </summary>
        public bool IsRunning { get; private set; }


        public EngineThread(Version executableVersion = null)
		{
            _engine = new Engine(executableVersion);
            _log = new NLogLogger("engineThread");
		}


        /// <summary>
        /// Avvia il motore di elaborazione
        /// </summary>
        public void Start()
        {
            _log.Info("--------------------------------------------------");

			// Set before the thread starts, so a host that polls IsRunning right after Start does
			// not see false and exit at once.
			IsRunning = true;
            _shutdownEvent = new ManualResetEvent(false);
            _thread = new Thread(ServiceMain);
            _thread.Start();
        }


        /// <summary>
        /// Ferma il motore di elaborazione
        /// </summary>
        public void Stop()
        {
            // Setting the event ends the wait in ServiceMain at once instead of after the current
            // delay.
            _shutdownEvent.Set();
            _thread.Join(CLOSE_GRACE_PERIOD);
        }


        /// <summary>
        /// Metodo che principale che espone a quelli interni del motore di elaborazione
        /// </summary>
        private void ServiceMain()
        {
			bool mustExit = false;
			// Later waits use the value returned by each Execute, in milliseconds.
			int delay = 5000;     // inizialmente parte con un delay di 5s

            try
            {
                _engine.Start();
            }
            catch (Exception ex)
            {
				_log.Error(ex.Message);
				mustExit = true;
            }

			while (!mustExit)
            {
                // True only when Stop has set the event; a timeout means Execute runs once more.
                mustExit = _shutdownEvent.WaitOne(delay, true);

                if (mustExit)
                    break;

                try
                {
                    delay = _engine.Execute();
                }
                catch (InvalidOperationException ex)
                {
					// Only InvalidOperationException is caught here, and it ends the loop.
					_log.Error(ex.Message);
					mustExit = true;
				}
			}

            // Also runs when _engine.Start failed. IsRunning then turns false so the hosts waiting
            // on it can finish.
            _engine.Stop();
            IsRunning = false;
        }
    }
