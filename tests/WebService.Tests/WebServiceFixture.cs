// Shared fixture for every test of the Talrilix web service. HOW TO USE IT from a new test class:
//
//     [Collection(WebServiceCollection.Name)]
//     public class MyTests {
//         private readonly WebServiceFixture ws;
//         public MyTests(WebServiceFixture ws) { this.ws = ws; }
//         [Fact] public async Task X() { var r = await ws.PostAsync("/api/web/GetMacchine"); ... }
//     }
//
// What it does (once for the whole collection): makes a temporary working directory holding what the built
// service reads from its folder (Config/config.xml written from ConfigValues below, FenriRio.DataAccess.config,
// NLog.config, fresh copies of ./Databases/Setup/CamSetupDB.db3 and ./Databases/StatoImpianto/CamStatoImpiantoDB.db3
// made at build time from the committed SQL), then starts the service in this process as Program does it:
// new WebServiceHost(args).Run() (WebServiceHost -> Startup -> DbTask/MQTT tasks), on http://127.0.0.1:15000.
// WebServiceHost sets the current directory to the program's base directory, so the fixture points the base
// directory at the working directory while the host is built. All web tests are ONE serialized collection (one
// host, one port, one Configuration singleton per process); the assembly runs its collections one at a time
// (AssemblyInfo.cs) because the service-host test (W2) starts the built program on the same port.
// Helpers: BaseUrl, Client, PostAsync(path, body) (Newtonsoft JSON, as the service binds it), Query(db, sql) /
// Execute(db, sql) / WaitForRows(...) on the databases directly, WorkDir, DalveriaLogDir (the config's DalveriaLogPath, empty at start).
// To change a config.xml key for every web test, edit ConfigValues (read once per process by the service).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace WebService.Tests
{
	/// <summary>
	/// Binds one WebServiceFixture to every class marked with this name. xUnit creates it once and
	/// disposes it after the last of those classes.
	/// </summary>
	[CollectionDefinition(Name)]
	public class WebServiceCollection : ICollectionFixture<WebServiceFixture>
	{
		public const string Name = "WebService";
	}

	public sealed class WebServiceFixture : IDisposable
	{
		public const int Port = 15000;
		public const string SetupDb = "Databases/Setup/CamSetupDB.db3";
		public const string StatoImpiantoDb = "Databases/StatoImpianto/CamStatoImpiantoDB.db3";

		public string BaseUrl => "http://127.0.0.1:" + Port;
		public string WorkDir { get; }
		public string DalveriaLogDir { get; }
		public HttpClient Client { get; }

		private readonly WebServiceHost host;
		private readonly Thread hostThread;

		// The keys of Config/config.xml (DESIGN.md); DalveriaLogPath is added by the constructor.
		public static Dictionary<string, string> ConfigValues(int port) => new Dictionary<string, string>
		{
			["StrServiceUrl"] = "http://127.0.0.1:" + port,
			["MqttOn"] = "0",
			["MqttConnectionHost"] = "127.0.0.1",
			["MqttConnectionPort"] = "1883",
			["MqttClientId"] = "WebServiceTests",
			["MqttTopicPrefix"] = "webservice_tests/",
			["MqttReadClock"] = "1000",
		};

		public WebServiceFixture()
		{
			// A new, uniquely named folder for each run, so runs never share databases.
			WorkDir = Directory.CreateTempSubdirectory("WebService.Tests.").FullName;
			DalveriaLogDir = Directory.CreateDirectory(Path.Combine(WorkDir, "dalveria-log")).FullName;
			Dictionary<string, string> config = ConfigValues(Port);
			// Inside WorkDir, so Dispose removes it with the rest.
			config["DalveriaLogPath"] = DalveriaLogDir;
			try
			{
				PrepareWorkDir(WorkDir, config);
			}
			catch
			{
				// Only a failed preparation removes WorkDir here. Once the host is being built,
				// the folder stays so its log can be read.
				Directory.Delete(WorkDir, true);
				throw;
			}

			// WebServiceHost does Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory)
			object baseDir = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
			// AppContext.BaseDirectory reads this value, so the host sees WorkDir. The trailing
			// separator matches the form the runtime gives.
			AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", WorkDir + Path.DirectorySeparatorChar);
			try
			{
				host = new WebServiceHost(new string[0]);
			}
			finally
			{
				// Restored before Run, so AppContext.BaseDirectory again names the test output
				// that PrepareWorkDir copies from.
				AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDir);
			}
			// Run blocks until the host stops. As a background thread, it cannot keep the test
			// process alive if stopping fails.
			hostThread = new Thread(() => host.Run()) { IsBackground = true, Name = "WebServiceHost" };
			hostThread.Start();

			Client = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(30) };
			if (!WaitUntilAnswering(Client, TimeSpan.FromSeconds(30)))
			{
				throw new InvalidOperationException("The web service did not answer on " + BaseUrl + " (see log/ in " + WorkDir + ")");
			}
		}

		// Copies what the built service reads beside itself (from this test's output) and writes Config/config.xml.
		public static void PrepareWorkDir(string dir, Dictionary<string, string> config)
		{
			string built = AppContext.BaseDirectory;
			// The two databases keep their relative paths, as the service opens them under its
			// working directory.
			foreach (string file in new[] { "FenriRio.DataAccess.config", "NLog.config", SetupDb, StatoImpiantoDb })
			{
				string target = Path.Combine(dir, file);
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(Path.Combine(built, file), target, true);
			}
			Directory.CreateDirectory(Path.Combine(dir, "Config"));
			StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<config>\n");
			foreach (KeyValuePair<string, string> kv in config)
			{
				// Values are escaped for XML, but keys go in raw and must be valid element names.
				xml.Append("\t<").Append(kv.Key).Append('>').Append(System.Security.SecurityElement.Escape(kv.Value)).Append("</").Append(kv.Key).Append(">\n");
			}
			File.WriteAllText(Path.Combine(dir, "Config", "config.xml"), xml.Append("</config>\n").ToString());
		}

		// True once POST /api/web/GetVersioneWs answers 200 (no database needed).
		public static bool WaitUntilAnswering(HttpClient client, TimeSpan timeout)
		{
			DateTime end = DateTime.UtcNow + timeout;
			while (DateTime.UtcNow < end)
			{
				try
				{
					// A refused connection while the listener starts raises HttpRequestException.
					// That, and any non-success status, just waits 100 ms and tries again.
					using (HttpResponseMessage r = client.PostAsync("/api/web/GetVersioneWs", null).GetAwaiter().GetResult())
					{
						if (r.IsSuccessStatusCode)
						{
							return true;
						}
					}
				}
				catch (HttpRequestException)
				{
				}
				Thread.Sleep(100);
			}
			return false;
		}

		public Task<HttpResponseMessage> PostAsync(string path, object body = null)
		{
			// A null body posts no content.
			HttpContent content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
			return Client.PostAsync(path, content);
		}

		// Rows of a query on one of the service's databases (SetupDb / StatoImpiantoDb), values as SQLite gives them.
		public List<object[]> Query(string db, string sql)
		{
			return Query(WorkDir, db, sql);
		}

		// The same on the databases of a service working in dir.
		public static List<object[]> Query(string dir, string db, string sql)
		{
			List<object[]> rows = new List<object[]>();
			// Pooling is off so the file is closed when the call returns and Dispose can delete
			// WorkDir.
			using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(dir, db) + ";Pooling=False"))
			{
				conn.Open();
				using (SqliteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = sql;
					using (SqliteDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							object[] row = new object[reader.FieldCount];
							// Values come as SQLite types, INTEGER as long and NULL as DBNull,
							// which is why callers cast to long.
							reader.GetValues(row);
							rows.Add(row);
						}
					}
				}
			}
			return rows;
		}

		// Runs a statement on one of the service's databases (test data set-up); returns the rows changed.
		public int Execute(string db, string sql)
		{
			using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(WorkDir, db) + ";Pooling=False"))
			{
				conn.Open();
				using (SqliteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = sql;
					return cmd.ExecuteNonQuery();
				}
			}
		}

		// Polls Query until it returns at least one row matching the predicate, or the timeout (the DbTask writes asynchronously).
		public List<object[]> WaitForRows(string db, string sql, Func<List<object[]>, bool> ready, int timeoutMs = 5000)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			List<object[]> rows = Query(db, sql);
			// ready is checked before the first sleep. On timeout the last rows are returned
			// without failing.
			while (!ready(rows) && DateTime.UtcNow < end)
			{
				Thread.Sleep(50);
				rows = Query(db, sql);
			}
			return rows;
		}

		public void Dispose()
		{
			Client.Dispose();
			// WebServiceHost keeps its IWebHost private: stop it through its lifetime, as Ctrl-C would.
			IWebHost webHost = (IWebHost)typeof(WebServiceHost).GetField("_webHost", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
			webHost?.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
			// The wait is bounded; a host that does not stop is left to its background thread.
			hostThread.Join(TimeSpan.FromSeconds(15));
			try
			{
				// Files still held open leave the folder behind rather than failing the run.
				Directory.Delete(WorkDir, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
