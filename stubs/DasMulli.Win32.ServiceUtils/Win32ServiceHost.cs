// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceHost (Windows service host, not served).
// There is no Windows service control manager here: Run() starts the service in this process and keeps it
// running until the process is asked to stop (SIGTERM, as Win32ServiceManager.DeleteService sends, or
// Ctrl-C / SIGINT), then stops it; it also returns when the service reports it stopped by itself.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DasMulli.Win32.ServiceUtils
{
	public class Win32ServiceHost
	{
		private readonly IWin32Service service;

		public Win32ServiceHost(IWin32Service service)
		{
			this.service = service;
		}

		public int Run()
		{
			using (ManualResetEventSlim stopRequested = new ManualResetEventSlim(false))
			using (ManualResetEventSlim stoppedByService = new ManualResetEventSlim(false))
			using (PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopRequested.Set(); }))
			using (PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopRequested.Set(); }))
			{
				service.Start(Environment.GetCommandLineArgs().Skip(1).ToArray(), () => stoppedByService.Set());

				if (WaitHandle.WaitAny(new[] { stopRequested.WaitHandle, stoppedByService.WaitHandle }) == 0)
				{
					service.Stop();
				}
			}
			return 0;
		}
	}
}
