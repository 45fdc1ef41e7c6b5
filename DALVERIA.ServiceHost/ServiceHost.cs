/*
 * Service wrapper whose start and stop callbacks create and halt one engine thread, passing it the
 * assembly version.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using DALVERIA.Engine;

namespace DALVERIA.ServiceHost
{
    class ServiceHost : ServiceBase
    {
        internal void StartDirect(string[] args)
        {
            this.OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            engine = new EngineThread(Assembly.GetExecutingAssembly().GetName().Version);
            engine.Start();
        }

        protected override void OnStop()
        {
            base.OnStop();
            // The null-conditional covers a stop arriving before OnStart has created the engine.
            engine?.Stop();

        }

        private EngineThread engine;
    }
}
