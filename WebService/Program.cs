/*
 * Process entry point that chooses one mode from the command-line flags. The modes are: run under
 * the Windows service manager through WinService; register or remove the Windows service; print
 * help; or, when none of these flags is present, host the web service in the foreground through
 * WebServiceHost. Before choosing, it makes the invariant culture the default for threads. The
 * flags are checked in a fixed order, so when several are passed only the first match runs. Any
 * exception that escapes a mode is logged as fatal and not rethrown, so the process ends without
 * an unhandled exception.
 */
using FenriRio.Core.Logging;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using DasMulli.Win32.ServiceUtils;
using System.Diagnostics;
using System.ServiceProcess;

namespace WebService
{
	public class Program
	{
		private const string RunAsServiceFlag = "--run-as-service";
		private const string RegisterServiceFlag = "--register-service";
		private const string UnregisterServiceFlag = "--unregister-service";
		private const string HelpFlag = "--help";
		private const string ServiceName = "TalrilixWebService";
		private const string ServiceDisplayName = "Talrilix Web Service";
		private const string ServiceDescription = "Web Service Telecontrollo Talrilix";
		private static NLogLogger _logger = new NLogLogger("program");

		public static void Main(string[] args)
		{
			try
			{
				_logger.Info("Program >>> Main...");

				//Setting della cultura di default a quella invariante
				CultureInfo ci = Thread.CurrentThread.CurrentCulture;
				_logger.Info("Program >>> Initial culture info: " + ci.DisplayName);
				// With the invariant culture as the default, number and date formatting and
				// parsing elsewhere, including Configuration.GetValue conversions, do not depend
				// on the machine's regional settings for threads that set no culture of their own.
				CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
				CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
				ci = Thread.CurrentThread.CurrentCulture;
				_logger.Info("Program >>> Culture info set: " + ci.DisplayName);

				if (args.Contains(RunAsServiceFlag))
				{
					// Removes the flag so that only the remaining arguments reach the service
					// container.
					args = args.Where(a => a != RunAsServiceFlag).ToArray();
					RunAsService(args);
				}
				else if (args.Contains(RegisterServiceFlag))
				{
					RegisterService();
				}
				else if (args.Contains(UnregisterServiceFlag))
				{
					UnregisterService();
				}
				else if (args.Contains(HelpFlag))
				{
					DisplayHelp();
				}
				else
				{
					WebServiceHost webHost = new WebServiceHost(args);
					webHost.Run();
				}
			}
			catch (Exception ex)
			{
				_logger.Fatal("Program >>> ECCEZIONE in Main: " + ex);
			}
		}

		/// <summary>
		/// WinService builds and starts the web host when the service manager starts the service,
		/// and Win32ServiceHost.Run keeps the process in service mode until the service stops.
		/// </summary>
		static void RunAsService(string[] args)
		{
			_logger.Info("Program >>> RunAsService");
			WinService serviceContainer = new WinService(args.Where(a => a != RunAsServiceFlag).ToArray());
			Win32ServiceHost serviceHost = new Win32ServiceHost(serviceContainer);
			serviceHost.Run();
		}

		static void RegisterService()
		{
			_logger.Info("Program >>> RegisterService");

			// The path of the running executable is used so that the registered service launches
			// this same binary.
			string currentExe = Process.GetCurrentProcess().MainModule.FileName;

			// The path is quoted so that a path containing spaces stays one token, and the flag is
			// appended so the service starts in service mode; for example, C:\Apps\ws.exe becomes
			// "C:\Apps\ws.exe" --run-as-service.
			string binPath = "\"" + currentExe + "\" " + RunAsServiceFlag;

			var service = new ServiceDefinitionBuilder(ServiceName)
										   .WithDisplayName(ServiceDisplayName)
										   .WithDescription(ServiceDescription)
										   .WithBinaryPath(binPath)
										   .WithAutoStart(true)
										   .Build();

			// Creates the service or updates an existing one with the same name, then starts it,
			// so running registration again updates the definition instead of failing on a
			// duplicate.
			new Win32ServiceManager().CreateOrUpdateService(service, start: true);
			_logger.Info("Registrato e lanciato servizio \"" + ServiceDisplayName + "\" (\"" + ServiceDescription + "\")");
		}

		static void UnregisterService()
		{
			_logger.Info("Program >>> UnregisterService");

			// Stop failures, such as a service that is already stopped or not installed, are only
			// logged, so deletion is still attempted.
			try
			{
				var service = new ServiceController(ServiceName);
				service.Stop();
				// Waits with no timeout until the service reports Stopped, so deletion happens
				// after the process has stopped.
				service.WaitForStatus(ServiceControllerStatus.Stopped);
				_logger.Info("Program >>> Stopped service");
			}
			catch (Exception ex)
			{
				_logger.Warn("Program >>> ECCEZIONE in arresto Windows Service: " + ex);
			}

			// An exception here is not caught locally and reaches Main, which logs it as fatal.
			new Win32ServiceManager().DeleteService(ServiceName);
			_logger.Info("Program >>> Rimosso servizio \"" + ServiceDisplayName + "\" (\"" + ServiceDescription + "\")");
		}

		/// <summary>
		/// Writes the help twice: Italian lines to the log and English lines to the console.
		/// </summary>
		static void DisplayHelp()
		{
			_logger.Info("Program >>> DisplayHelp");

			_logger.Info(ServiceDescription);
			_logger.Info("");
			_logger.Info("Applicazione pensata per essere eseguita sotto windows come Windows Service. Opzioni:");
			_logger.Info("");
			_logger.Info("  --register-service            Registra e lancia questo programma come Windows Service nominato \"" + ServiceDisplayName + "\"");
			_logger.Info("");
			_logger.Info("  --unregister-service          Rimuove il Windows Service creato con --register-service.");
			_logger.Info("");
			_logger.Info("  --help                        Mostra e logga questo menu di Help.");
			_logger.Info("");

			Console.WriteLine(ServiceDescription);
			Console.WriteLine("");
			Console.WriteLine("Application to be executed in Windows as Windows Service. Options:");
			Console.WriteLine("");
			Console.WriteLine("  --register-service            For registering and launching this program as Windows Service named \"" + ServiceDisplayName + "\"");
			Console.WriteLine("");
			Console.WriteLine("  --unregister-service          For removing Windows Service created with --register-service.");
			Console.WriteLine("");
			Console.WriteLine("  --help                        To show and log this Help menu.");
			Console.WriteLine("");
		}
	}
}
