/*
 * ASP.NET Core startup class that ties background tasks to the web host's lifetime. The
 * constructor starts the DbTask singleton and, when the configured MQTT type is on, the MQTT task.
 * Configure registers OnShutdown so both are stopped when the application begins stopping.
 * ConfigureServices registers MVC with Newtonsoft JSON plus CORS, and Configure applies a policy
 * that allows any origin, header and method before MVC handles requests. Failures in the
 * constructor and setup methods are logged and rethrown, so host startup fails.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WebService.Tasks;
using FenriRio.Core.Logging;

namespace WebService
{
	public class Startup
	{
		private static NLogLogger _logger = new NLogLogger("program");

		public Startup(IConfiguration configuration)
		{
			try
			{
				_logger.Info("Startup >>> Startup...");

				//Avvio task Db
				DbTask.Instance.Start();

				//Settaggio di MQTT in base alla configurazione
				MqttTaskBase.SetMqttType();

				//Avvio task Mqtt
				_logger.Debug("Startup >>> MqttType: " + MqttTaskBase.GetMqttType().ToString());
				// The decision rests on the MQTT type chosen by SetMqttType just above. A failed
				// MQTT start is logged as an error but does not stop startup.
				if (MqttTaskBase.IsMqttOn())
				{
					_logger.Info("Startup >>> Task MQTT da avviare: " + MqttTaskBase.GetMqttType().ToString());
					if (MqttTaskBase.StartMqttTask())
					{
						_logger.Info("Startup >>> Avviato task MQTT");
					}
					else
					{
						_logger.Error("Startup >>> Problemi nell'avvio di task MQTT");
					}
				}
				else
				{
					_logger.Info("Startup >>> Nessun task MQTT attivo");
				}

				Configuration = configuration;
			}
			catch (Exception ex)
			{
				_logger.Fatal("Startup >>> ECCEZIONE in Startup: " + ex);
				throw;
			}
		}

		public IConfiguration Configuration { get; }

		// This method gets called by the runtime. Use this method to add services to the container.
		public void ConfigureServices(IServiceCollection services)
		{
			try
			{
				_logger.Info("Startup >>> ConfigureServices...");
				// Endpoint routing is turned off because UseMvc in Configure throws when endpoint
				// routing is enabled.
				services.AddMvc(options => options.EnableEndpointRouting = false).AddNewtonsoftJson();
				services.AddCors();
			}
			catch (Exception ex)
			{
				_logger.Fatal("Startup >>> ECCEZIONE in ConfigureServices: " + ex);
				throw;
			}
		}

		// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
		public void Configure(IApplicationBuilder app, IHostingEnvironment env, IApplicationLifetime applicationLifetime)
		{
			try
			{
				_logger.Info("Startup >>> Configure...");
				if (env.IsDevelopment())
				{
					app.UseDeveloperExceptionPage();
				}
				// OnShutdown runs when the host begins stopping, both under WebServiceHost and
				// under WinService, since both use this Startup.
				applicationLifetime.ApplicationStopping.Register(OnShutdown);

				// CORS is registered before UseMvc so that its headers and preflight handling
				// apply before requests reach controllers.
				app.UseCors(options => options.AllowAnyHeader().AllowAnyOrigin().AllowAnyMethod());
				app.UseMvc();
			}
			catch (Exception ex)
			{
				_logger.Fatal("Startup >>> ECCEZIONE in Configure: " + ex);
				throw;
			}
		}

		/// <summary>
		/// Stops DbTask, then stops the MQTT task if MQTT is on. Both steps share one try block, so
		/// an exception from DbTask.Stop skips the MQTT stop; exceptions are logged, not rethrown.
		/// </summary>
		private void OnShutdown()
		{
			try
			{
				_logger.Info("Startup >>> Shutdown...");
				DbTask.Instance.Stop();

				//Arresto task mosquitto
				if (MqttTaskBase.IsMqttOn())
				{
					_logger.Info("Startup >>> Task MQTT da arrestare: " + MqttTaskBase.GetMqttType().ToString());
					if (MqttTaskBase.StopMqttTask())
					{
						_logger.Info("Startup >>> Arrestato task MQTT");
					}
					else
					{
						_logger.Error("Startup >>> Problemi nell'arresto di task MQTT");
					}
				}
				else
				{
					_logger.Info("Startup >>> Nessun task MQTT da arrestare");
				}
			}
			catch (Exception ex)
			{
				_logger.Fatal("Startup >>> ECCEZIONE in OnShutdown: " + ex);
			}
		}
	}
}
