using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DALVERIA.Engine;
using DALVERIA.Talrilix;
using Newtonsoft.Json;
using WebService.Tests;
using Xunit;

namespace Integration.Tests
{
	// G2-G9 with W15/W16 end to end: the web service runs as its own program (a copy of its built output in a temp
	// directory, Config/config.xml on 127.0.0.1:35000, fresh databases), the gateway runs as DALVERIA.ServiceHost's start runs it
	// (EngineThread -> Engine -> TalrilixProcessor) with ./Config/talrilix.config of this test (tcpPort 31555, HTTP
	// 32345, webserviceUrl* on 127.0.0.1:35000). A TCP client plays the device; the outcome is read from the web
	// service's StatoImpianto database.
	public sealed class GatewayWebServiceJoinTests : IDisposable
	{
		private const int WebPort = 35000;
		private const int DeviceTs = 1767225600; // 2026-01-01T00:00:00Z

		/// <summary>
		/// A new temp folder for each test instance, so the databases start empty.
		/// </summary>
		private readonly string webDir = Directory.CreateTempSubdirectory("Integration.WebService.").FullName;
		private readonly Process webService;
		private readonly EngineThread gateway;
		private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

		public GatewayWebServiceJoinTests()
		{
			CopyWebService(webDir);
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(webDir, "WebService")) { RedirectStandardOutput = true, RedirectStandardError = true };
			webService = Process.Start(info);
			// Both pipes are drained and never awaited, so the child cannot block on a full pipe.
			webService.StandardOutput.ReadToEndAsync();
			webService.StandardError.ReadToEndAsync();
			using (HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + WebPort), Timeout = TimeSpan.FromSeconds(5) })
			{
				if (!WebServiceFixture.WaitUntilAnswering(client, TimeSpan.FromSeconds(30)))
				{
					// xUnit does not call Dispose when the constructor throws, so the process is
					// killed and the folder deleted here. gateway is still null at this point.
					Dispose();
					throw new InvalidOperationException("The web service did not answer on port " + WebPort);
				}
			}

			// the gateway reads ./Config/talrilix.config and keeps ./Counter in its working directory
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			gateway = new EngineThread(typeof(TalrilixProcessor).Assembly.GetName().Version);
			gateway.Start();
		}

		// The built web service (referenced by this project, so beside this test) with its settings and databases.
		private static void CopyWebService(string dir)
		{
			string built = AppContext.BaseDirectory;
			// Only top-level files and everything under runtimes are copied. A missing runtimes
			// folder throws.
			foreach (string file in Directory.GetFiles(built).Concat(Directory.GetFiles(Path.Combine(built, "runtimes"), "*", SearchOption.AllDirectories)))
			{
				string target = Path.Combine(dir, Path.GetRelativePath(built, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			Dictionary<string, string> config = WebServiceFixture.ConfigValues(WebPort);
			// A client id of its own, because an MQTT broker disconnects an earlier client that
			// connects with the same id.
			config["MqttClientId"] = "IntegrationTests";
			config["DalveriaLogPath"] = dir;
			WebServiceFixture.PrepareWorkDir(dir, config);
		}

		private static string Frame(char type, string device, string body, string timestamp = "")
		{
			return "$" + type + device + body.Length.ToString("0000") + timestamp + body + "#";
		}

		// Polls the StatoImpianto database until the query gives the expected rows (values joined with ':').
		private string[] WaitForRows(string sql, params string[] expected)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(20);
			string[] rows;
			while (true)
			{
				rows = WebServiceFixture.Query(webDir, WebServiceFixture.StatoImpiantoDb, sql).Select(values => string.Join(":", values)).ToArray();
				// On timeout the last rows are returned, so AssertRows fails showing what the
				// database held.
				if (rows.SequenceEqual(expected) || DateTime.UtcNow > end)
				{
					return rows;
				}
				Thread.Sleep(100);
			}
		}

		private void AssertRows(string sql, params string[] expected)
		{
			Assert.Equal(expected, WaitForRows(sql, expected));
		}

		private void PostToGateway(string endPoint, object body)
		{
			HttpResponseMessage r = http.PostAsync("http://127.0.0.1:32345" + endPoint, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
			Assert.Equal("OK", r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
		}

		// What the gateway writes to the device, up to the frame tail '#'.
		private static string ReadFrame(TcpClient device)
		{
			StringBuilder frame = new StringBuilder();
			int b;
			while ((b = device.GetStream().ReadByte()) >= 0)
			{
				frame.Append((char)b);
				if (b == '#')
				{
					break;
				}
			}
			return frame.ToString();
		}

		[Fact]
		public void DeviceFramesAndWebCommandsReachTheStatoImpiantoDatabase()
		{
			string id = "JOIN" + DateTime.UtcNow.Ticks.ToString().Substring(5); // 17 characters
			string disp = $" WHERE MATRICOLA_DISPOSITIVO = '{id}'";
			using (TcpClient device = new TcpClient { ReceiveTimeout = 20000 })
			{
				DateTime end = DateTime.UtcNow.AddSeconds(10);
				while (true)
				{
					try { device.Connect(IPAddress.Loopback, 31555); break; }
					catch (SocketException) when (DateTime.UtcNow < end) { Thread.Sleep(100); }
				}
				Action<string> send = frame => device.GetStream().Write(Encoding.ASCII.GetBytes(frame));

				// $C: device of type RegP with two slaves
				send(Frame('C', id, "|RegP002MonBis"));
				AssertRows("SELECT TIPO_DISPOSITIVO, ID_MACCHINA FROM DISPOSITIVI" + disp, "RegP:0");
				AssertRows("SELECT ID_SLAVE, TIPO_SLAVE FROM SLAVES" + disp + " ORDER BY ID_SLAVE", "1:Mon", "2:Bis");

				// $O: device diagnostic 0x0A, macro 1, state 2, alarm 1; slave 1 macro 3, state 4
				send(Frame('O', id, "|0A|0001201|0013400"));
				// Diagnostic 0x0A is stored as 10.
				AssertRows("SELECT STATO_DIAGNOSTICO, MACROSTATO, STATO_OPERATIVO FROM DISPOSITIVI" + disp, "10:1:2");
				AssertRows("SELECT ID_SLAVE, MACROSTATO, STATO_OPERATIVO FROM RT_STATI_OPERATIVI_SLAVES" + disp, "1:3:4");
				AssertRows("SELECT ID_SLAVE, ID_ALLARME FROM RT_ALLARMI" + disp, "0:1");

				// $V with the device's timestamp
				send(Frame('V', id, "|001;5=123;6=-4", DeviceTs.ToString()));
				// TS_INVIO is compared as local-time text, so the expected value is formatted the
				// same way from DeviceTs.
				string sent = DateTimeOffset.FromUnixTimeSeconds(DeviceTs).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				AssertRows("SELECT ID_SLAVE, ID_VARIABILE, VALORE_VARIABILE, TS_INVIO FROM RT_VARIABILI" + disp + " ORDER BY ID_VARIABILE",
					"1:5:123:" + sent, "1:6:-4:" + sent);

				// a command through the gateway (number 0: the gateway's counter) -> $I to the device, recorded; the device's $A stores the result
				PostToGateway("/dalveria/comandi", new LanneTo { UserIdCode = "1", DeviceIdCode = id, TimeStamp = 0, SlaveIdDest = "1", CmdId = "12", CmdNum = "0", CmdParams = new List<string> { "A" } });
				// With CmdNum 0, the number comes from the gateway's counter and is not known
				// beforehand. It is taken from the frame and reused in the $A reply.
				string[] command = ReadFrame(device).Split('|')[1].TrimEnd('#').Split(';');
				Assert.Equal(new[] { "001", "12", command[2], "A" }, command);
				// COD_ESITO stays empty until the device's $A arrives.
				AssertRows("SELECT PROGR_COMANDO, ID_COMANDO, ID_SLAVE, PARAM_1, ID_UTENTE, COD_ESITO FROM RT_COMANDI" + disp, int.Parse(command[2]) + ":12:1:A:1:");
				send(Frame('A', id, "|001;12;" + command[2] + ";0"));
				AssertRows("SELECT PROGR_COMANDO, COD_ESITO, TS_ACK IS NOT NULL FROM RT_COMANDI" + disp, int.Parse(command[2]) + ":0:1");

				// parameters through the gateway -> $S to the device, requested value recorded; the device's $E stores the echo
				PostToGateway("/dalveria/parametri", new NorleVia { DeviceIdCode = id, TimeStamp = 0, SlaveIdDest = "1", Params = new List<Param> { new Param { parId = "7", parValue = "75" } } });
				Assert.Equal(Frame('S', id, "|001;7=75"), ReadFrame(device));
				// VALORE_PARAMETRO stays empty until the device's $E echo.
				AssertRows("SELECT ID_SLAVE, ID_PARAMETRO, VALORE_PARAMETRO, VALORE_SETUP FROM RT_PARAMETRI_SETUP" + disp, "1:7::75");
				send(Frame('E', id, "|001;7=75"));
				AssertRows("SELECT ID_SLAVE, ID_PARAMETRO, VALORE_PARAMETRO, VALORE_SETUP, TS_RICEZIONE IS NOT NULL FROM RT_PARAMETRI_SETUP" + disp, "1:7:75:75:1");
			}
		}

		public void Dispose()
		{
			gateway?.Stop();
			http.Dispose();
			if (webService != null && !webService.HasExited)
			{
				// Kill(true) also ends the child processes.
				webService.Kill(true);
				webService.WaitForExit(10000);
			}
			try
			{
				// Files can still be held briefly after the kill. Whatever is left in the temp
				// folder is not deleted.
				Directory.Delete(webDir, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
