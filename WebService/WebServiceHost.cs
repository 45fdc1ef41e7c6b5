/*
 * Builds and runs the foreground web host. The constructor sets the working directory to the
 * application base directory, reads StrServiceUrl from Configuration (the default is all
 * interfaces on port 5000), and builds a Kestrel host with Startup. Run then blocks while requests
 * are served. Constructor failures are logged and rethrown; failures in Run are only logged.
 */
using FenriRio.Core.Logging;
using System;
using System.Reflection;
using System.IO;
using WebService.Utilities;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace WebService
{
	public class WebServiceHost
	{
		static string _strServiceUrl = "http://0.0.0.0:5000";
		static NLogLogger _logger = new NLogLogger("program");
		private IWebHost _webHost;

		public WebServiceHost(string[] args)
		{
			try
			{
				string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				_logger.Info("WebServiceHost >>> Web Service Version = {0}", version);

				//In caso sia avviato da servizio windows, ritorna al main directory dell'applicazione
				Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

				//Lettura delle configurazioni da config.xml
				_strServiceUrl = Configuration.Instance.GetValue("StrServiceUrl", _strServiceUrl);
				_logger.Info("WebServiceHost >>> URL utilizzato:" + _strServiceUrl);

				// CreateDefaultBuilder uses the current directory as its content root, which is
				// why the working directory is reset before this call. The URL set below overrides
				// its default listen address.
				var builder = WebHost.CreateDefaultBuilder();
				_logger.Info("WebServiceHost >>> CreateDefaultBuilder() OK");
				builder = builder.UseKestrel();
				_logger.Info("WebServiceHost >>> UseKestrel() OK");
				builder = builder.UseUrls(_strServiceUrl);
				_logger.Info("WebServiceHost >>> UseUrls(_strServiceUrl) OK");
				builder = builder.UseStartup<Startup>();
				_logger.Info("WebServiceHost >>> UseStartup<Startup>() OK");
				_webHost = builder.Build();
				_logger.Info("WebServiceHost >>> Build() OK");

				if (_webHost != null)
				{
					_logger.Info("WebServiceHost >>> WebHost OK");
				}
				else
				{
					_logger.Warn("WebServiceHost >>> WebHost a NULL");
				}

			}
			catch (Exception ex)
			{
				_logger.Fatal("WebServiceHost >>> ECCEZIONE lanciando WebHost: " + ex);
				throw;
			}
		}

		/// <summary>
		/// Blocks until the host shuts down. Exceptions are logged, not rethrown, so Main returns
		/// normally.
		/// </summary>
		public void Run()
		{
			try
			{ 
				_webHost.Run();
			}
			catch (Exception ex)
			{
				_logger.Fatal("WebServiceHost >>> ECCEZIONE lanciando RUN: " + ex);
			}
		}
	}
}
