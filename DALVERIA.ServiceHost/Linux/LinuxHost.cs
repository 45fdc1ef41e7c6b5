/*
 * Runs the engine in a console: Start hooks Ctrl-C to stop it and then starts it, and the caller
 * polls IsRunning to learn when it has ended.
 */
using System;
using System.Reflection;
using DALVERIA.Engine;

namespace DALVERIA.ServiceHost
{
    class LinuxHost
    {

        public void Start(string[] args)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            Console.WriteLine("LanviRia v{0} starting...", version);
            Console.WriteLine("Press Ctrl-C to stop");
            Console.CancelKeyPress += (sender, e) =>
            {
                engine?.Stop();
            };

            engine = new EngineThread(version);
            engine.Start();
        }

        private EngineThread engine;

        /// <summary>
        /// False before Start has created an engine, and false once the engine reports it is no
        /// longer running.
        /// </summary>
        public bool IsRunning => engine?.IsRunning == true;
    }
}
