/*
 * IWin32Service implementation used when the program runs as a Windows service. Start builds a
 * Kestrel host with Startup on the configured URL and starts it without blocking; Stop disposes
 * it. Unlike WebServiceHost, it uses a bare WebHostBuilder, so the default configuration sources
 * and logging of CreateDefaultBuilder are not added. The stopRequestedByWindows flag lets the
 * ApplicationStopped handler tell a stop requested by Windows from any other stop, and only the
 * latter triggers the stopped callback.
 */
using FenriRio.Core.Logging;
using System;
using System.Reflection;
using System.IO;
using WebService.Utilities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using DasMulli.Win32.ServiceUtils;

namespace WebService
{
	class WinService : IWin32Service
	{
		static string _strServiceUrl = "http://0.0.0.0:5000";
		static NLogLogger _logger = new NLogLogger("program");
		private readonly string[] commandLineArguments;
		private IWebHost webHost;
		/// <summary>
		/// Set by Stop before the host is disposed, and read in the ApplicationStopped handler.
		/// </summary>
		private bool stopRequestedByWindows;

		public WinService(string[] commandLineArguments)
		{
			this.commandLineArguments = commandLineArguments;
		}

		/// <summary>
		/// Same name as the one Program uses to register and remove the service.
		/// </summary>
		public string ServiceName => "TalrilixWebService";

		/// <summary>
		/// Nothing in this method is caught, so a failure while building or starting the host
		/// propagates to the service host instead of being logged here.
		/// </summary>
		public void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
		{
				string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				_logger.Info("WinService Start >>> Web Service Version = {0}", version);

				//In caso sia avviato da servizio windows, ritorna al main directory dell'applicazione
				Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

				//Lettura delle configurazioni da config.xml
				_strServiceUrl = Configuration.Instance.GetValue("StrServiceUrl", _strServiceUrl);
				_logger.Info("WinService Start >>> URL utilizzato:" + _strServiceUrl);

				IWebHostBuilder builder = new WebHostBuilder();
				_logger.Info("WinService Start >>> CreateDefaultBuilder() OK");
				builder = builder.UseKestrel();
				_logger.Info("WinService Start >>> UseKestrel() OK");
				builder = builder.UseUrls(_strServiceUrl);
				_logger.Info("WinService Start >>> UseUrls(_strServiceUrl) OK");
				builder = builder.UseStartup<Startup>();
				_logger.Info("WinService Start >>> UseStartup<Startup>() OK");
				webHost = builder.Build();
				_logger.Info("WinService Start >>> Build() OK");

				if (webHost != null)
				{
					_logger.Info("WinService Start >>> WebHost OK");
					// If the host stops without Windows asking for it, the callback reports the
					// stop to the service manager; when Windows requested the stop, the callback
					// is skipped.
					webHost.Services.GetRequiredService<IApplicationLifetime>()
											 .ApplicationStopped.Register(() =>
													 {
														 if (!stopRequestedByWindows)
														 {
															 serviceStoppedCallback();
														 }
					});
					_logger.Info("WinService Start >>> Lancio di WebHost");
					// Start returns once the server is running, so control goes back to the
					// service manager while requests are served.
					webHost.Start();
				}
				else
				{
					_logger.Warn("WinService Start >>> WebHost a NULL");
				}
		}

		/// <summary>
		/// The flag is set before Dispose so that the ApplicationStopped handler, which can run
		/// during disposal, sees that Windows requested the stop.
		/// </summary>
		public void Stop()
		{
			_logger.Info("WinService Stop >>> Arresto di WebHost");
			stopRequestedByWindows = true;
			webHost.Dispose();
		}
	}
}
