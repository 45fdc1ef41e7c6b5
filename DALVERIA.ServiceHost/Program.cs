/*
 * Chooses a host by platform: on Windows NT the process runs as a service, and elsewhere it starts
 * LinuxHost and blocks, checking once per second, until the engine stops.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace DALVERIA.ServiceHost
{
    class Program
    {
        static void Main(string[] args)
        {
            var assemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
            // The working directory becomes the executable's folder, so relative paths resolve
            // there and not against the launch directory.
            Directory.SetCurrentDirectory(assemblyFile.Directory.FullName);

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ServiceBase.Run(new ServiceHost());
            }
            else
            {
                LinuxHost linuxHost = new LinuxHost();
                linuxHost.Start(args);
                while (linuxHost.IsRunning)
                {
                    Thread.Sleep(1000);
                }
                Console.WriteLine("Closed");
            }
        }
    }
}
