/*
 * Sends requests to the in-process host through the shared fixture, then reads the service's
 * SQLite databases directly to check what it stored. DbTask writes packets asynchronously, so
 * checks on the RT tables poll with WaitForRows instead of querying once. The host and its
 * databases live for the whole collection, so rows from earlier tests persist. Tests that write
 * device data use a fresh device code from NewDevice, and filter every query by it so that rows
 * left by other tests do not match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using DALVERIA.Talrilix;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebService.Tests
{
	// W1, W14, W16, W18 through the in-process host (WebServiceFixture).
	[Collection(WebServiceCollection.Name)]
	public class WebServiceTests
	{
		private readonly WebServiceFixture ws;

		public WebServiceTests(WebServiceFixture ws)
		{
			this.ws = ws;
		}

		/// <summary>
		/// Asserting 200 before parsing makes an error status fail as a status mismatch rather than
		/// as a JSON parse error.
		/// </summary>
		private static async Task<JToken> Json(HttpResponseMessage r)
		{
			Assert.Equal(HttpStatusCode.OK, r.StatusCode);
			return JToken.Parse(await r.Content.ReadAsStringAsync());
		}

		// W1: the started service answers its POST routes; an unknown route, or a known one by GET, is 404.
		[Fact]
		public async Task W1_StartedServiceAnswersKnownRoutesOnly()
		{
			Assert.Equal(HttpStatusCode.OK, (await ws.PostAsync("/api/web/GetVersioneWs")).StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, (await ws.PostAsync("/api/web/NonEsiste")).StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, (await ws.Client.GetAsync("/api/web/GetVersioneWs")).StatusCode);
		}

		// W14: a lookup answers from the Setup database.
		[Fact]
		public async Task W14_LookupAnswersFromSetupDatabase()
		{
			JToken resp = await Json(await ws.PostAsync("/api/web/GetAnagTipiDispositiviOSlave"));
			List<string> fromDb = ws.Query(WebServiceFixture.SetupDb, "SELECT ID FROM ANAG_TIPI_DISPOSITIVI_O_SLAVE").Select(r => (string)r[0]).OrderBy(s => s).ToList();
			Assert.NotEmpty(fromDb);
			Assert.Equal(fromDb, resp["tipi"].Select(t => (string)t["id"]).OrderBy(s => s).ToList());
		}

		// W14: GetVersioneDb returns the highest VERSIONI_DB row of the Setup database, compared number by number.
		[Fact]
		public async Task W14_GetVersioneDbReturnsHighestVersionNumerically()
		{
			ws.Execute(WebServiceFixture.SetupDb, "INSERT INTO VERSIONI_DB (VERSIONE_DB, TS, DESCRIZIONE) VALUES ('900.0.0.0', '2030-01-02 03:04:05', 'test 900'), ('1000.0.0.0', '2030-02-03 04:05:06', 'test 1000')");
			JToken resp = await Json(await ws.PostAsync("/api/web/GetVersioneDb"));
			Assert.Equal("1000.0.0.0", (string)resp["versione_db"]);
			Assert.Equal("test 1000", (string)resp["descrizione"]);
			Assert.Equal(new DateTime(2030, 2, 3, 4, 5, 6), (DateTime)resp["ts"]);
		}

		/// <summary>
		/// The result is always 17 characters: the prefix, then the leading digits of the current
		/// tick count. For "W16" that is 14 digits, which drops the last 4 digits (1 ms of ticks).
		/// For "W16B" it is 13 digits, which drops 5 digits.
		/// </summary>
		private static string NewDevice(string prefix)
		{
			return prefix + DateTime.UtcNow.Ticks.ToString().Substring(0, 17 - prefix.Length);
		}

		private static DalleDexOpStatus OpStatus(string device, int timeStamp, string diagnosticByte, params SlaveStatus[] slaves)
		{
			return new DalleDexOpStatus { DeviceIdCode = device, TimeStamp = timeStamp, DiagnosticByte = diagnosticByte, SlavesStatus = slaves };
		}

		private static SlaveStatus Slave(string id, int macro, string status, string alarms)
		{
			return new SlaveStatus { slaveId = id, slaveOpMacroStatus = macro, slaveOpStatus = status, slaveAlarms = alarms };
		}

		/// <summary>
		/// Expects the column to come back from SQLite as text; the cast fails on any other type.
		/// </summary>
		private static DateTime Ts(object dbValue)
		{
			return DateTime.Parse((string)dbValue, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// After the 5000 ms default timeout, WaitForRows returns whatever rows exist, so a
		/// shortfall shows up in the caller's assertions rather than here.
		/// </summary>
		private List<object[]> Alarms(string device, int minRows)
		{
			return ws.WaitForRows(WebServiceFixture.StatoImpiantoDb,
				$"SELECT ID_SLAVE, ID_ALLARME, TS_INVIO_INSORGENZA FROM RT_ALLARMI WHERE MATRICOLA_DISPOSITIVO = '{device}' ORDER BY ID_SLAVE, ID_ALLARME",
				rows => rows.Count >= minRows);
		}

		// W16: a StatoOperativo and a VariabiliProcesso packet are written by DbTask into the device row (slave 0),
		// RT_STATI_OPERATIVI_SLAVES, RT_ALLARMI (alarm bits decoded) and RT_VARIABILI, with the device's send time.
		[Fact]
		public async Task W16_StatusAndVariablesPacketsReachRtTables()
		{
			string device = NewDevice("W16");
			int ts = 1767225600; // 2026-01-01T00:00:00Z
			// Expected stored timestamps are the device's send time converted to local time, which
			// is what the assertions compare against.
			DateTime sent = DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;
			// Registers the device with one slave type before any status packet is sent.
			Assert.Equal(HttpStatusCode.OK, (await ws.PostAsync("/api/dalveria/ConfDispositivo",
				new DalleDexConfig { DeviceIdCode = device, DeviceType = "TST", SlavesType = new List<string> { "SLV" }, NumOfSlaves = 1, TimeStamp = ts })).StatusCode);

			// The assertions below expect the hex strings to be decoded. Diagnostic "0A" is stored
			// as 10. Alarm bytes map bit n to alarm n+1: "01" gives alarm 1, and "0005" (bits 0
			// and 2) gives alarms 1 and 3. Slave "000" is the device row itself.
			Assert.Equal(HttpStatusCode.OK, (await ws.PostAsync("/api/dalveria/StatoOperativo",
				OpStatus(device, ts, "0A", Slave("000", 1, "2", "01"), Slave("001", 3, "4", "0005")))).StatusCode);
			Assert.Equal(HttpStatusCode.OK, (await ws.PostAsync("/api/dalveria/VariabiliProcesso", new DalleDexProcVar
			{
				DeviceIdCode = device, TimeStamp = ts, SlaveVars = new[] { new SlaveVariables { slaveId = "001", variables = new[] {
					new Variable { varId = "5", varValue = "123" }, new Variable { varId = "6", varValue = "-4" } } } }
			})).StatusCode);

			List<object[]> alarms = Alarms(device, 3);
			Assert.Equal(new[] { "0:1", "1:1", "1:3" }, alarms.Select(r => r[0] + ":" + r[1]).ToArray());
			Assert.All(alarms, r => Assert.Equal(sent, Ts(r[2])));

			object[] disp = ws.Query(WebServiceFixture.StatoImpiantoDb,
				$"SELECT STATO_DIAGNOSTICO, MACROSTATO, STATO_OPERATIVO, TS_INVIO_STATO FROM DISPOSITIVI WHERE MATRICOLA_DISPOSITIVO = '{device}'").Single();
			// SQLite returns integer columns as long, hence 10L and 1L; the operating state stays
			// text.
			Assert.Equal(new object[] { 10L, 1L, "2" }, disp.Take(3).ToArray());
			Assert.Equal(sent, Ts(disp[3]));

			object[] slave = ws.Query(WebServiceFixture.StatoImpiantoDb,
				$"SELECT ID_SLAVE, MACROSTATO, STATO_OPERATIVO FROM RT_STATI_OPERATIVI_SLAVES WHERE MATRICOLA_DISPOSITIVO = '{device}'").Single();
			// Single() also checks that slave "000" produced no row here; its state went to
			// DISPOSITIVI instead.
			Assert.Equal(new object[] { 1L, 3L, "4" }, slave);

			List<object[]> vars = ws.WaitForRows(WebServiceFixture.StatoImpiantoDb,
				$"SELECT ID_SLAVE, ID_VARIABILE, VALORE_VARIABILE, TS_INVIO FROM RT_VARIABILI WHERE MATRICOLA_DISPOSITIVO = '{device}' ORDER BY ID_VARIABILE",
				rows => rows.Count >= 2);
			Assert.Equal(new[] { "1:5:123", "1:6:-4" }, vars.Select(r => r[0] + ":" + r[1] + ":" + r[2]).ToArray());
			Assert.Equal(sent, Ts(vars[0][3]));
		}

		// W16: on the next packet an alarm still active keeps its onset time, a cleared one is removed, a new one is
		// added; the slave's state and a variable already stored are updated in place.
		[Fact]
		public async Task W16_NextPacketUpdatesStateAndKeepsOnsetOfActiveAlarms()
		{
			string device = NewDevice("W16B");
			int ts1 = 1767225600, ts2 = ts1 + 60;
			// This test sends no ConfDispositivo and does not check these responses; it relies
			// only on what DbTask writes.
			await ws.PostAsync("/api/dalveria/StatoOperativo", OpStatus(device, ts1, "00", Slave("002", 1, "1", "05")));
			await ws.PostAsync("/api/dalveria/VariabiliProcesso", new DalleDexProcVar
			{
				DeviceIdCode = device, TimeStamp = ts1, SlaveVars = new[] { new SlaveVariables { slaveId = "002", variables = new[] { new Variable { varId = "7", varValue = "1" } } } }
			});
			// "05" sets bits 0 and 2, so alarms 1 and 3.
			Assert.Equal(2, Alarms(device, 2).Count);

			// "06" sets bits 1 and 2. Alarm 1 clears, alarm 3 stays active, and alarm 2 is new.
			await ws.PostAsync("/api/dalveria/StatoOperativo", OpStatus(device, ts2, "00", Slave("002", 2, "5", "06")));
			await ws.PostAsync("/api/dalveria/VariabiliProcesso", new DalleDexProcVar
			{
				DeviceIdCode = device, TimeStamp = ts2, SlaveVars = new[] { new SlaveVariables { slaveId = "002", variables = new[] { new Variable { varId = "7", varValue = "2" } } } }
			});

			// The predicate waits for value "2", because a single row with the old value "1" would
			// mean the second packet is not written yet. Exactly one row shows the variable was
			// updated in place, not appended.
			List<object[]> vars = ws.WaitForRows(WebServiceFixture.StatoImpiantoDb,
				$"SELECT VALORE_VARIABILE FROM RT_VARIABILI WHERE MATRICOLA_DISPOSITIVO = '{device}'", rows => rows.Count == 1 && (string)rows[0][0] == "2");
			Assert.Equal("2", (string)vars.Single()[0]);
			List<object[]> alarms = ws.Query(WebServiceFixture.StatoImpiantoDb,
				$"SELECT ID_SLAVE, ID_ALLARME, TS_INVIO_INSORGENZA FROM RT_ALLARMI WHERE MATRICOLA_DISPOSITIVO = '{device}' ORDER BY ID_ALLARME");
			Assert.Equal(new[] { "2:2", "2:3" }, alarms.Select(r => r[0] + ":" + r[1]).ToArray());
			// The new alarm 2 takes the second packet's time, while alarm 3 keeps the onset time
			// from the first packet.
			Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(ts2).LocalDateTime, Ts(alarms[0][2]));
			Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(ts1).LocalDateTime, Ts(alarms[1][2]));
			object[] slave = ws.Query(WebServiceFixture.StatoImpiantoDb,
				$"SELECT MACROSTATO, STATO_OPERATIVO FROM RT_STATI_OPERATIVI_SLAVES WHERE MATRICOLA_DISPOSITIVO = '{device}'").Single();
			Assert.Equal(new object[] { 2L, "5" }, slave);
		}

		// W18: GetVersioneWs returns the service assembly's version.
		[Fact]
		public async Task W18_GetVersioneWsReturnsAssemblyVersion()
		{
			JToken resp = await Json(await ws.PostAsync("/api/web/GetVersioneWs"));
			// The host runs in this process, so the expected version is read from the same loaded
			// assembly.
			Assert.Equal(typeof(WebServiceHost).Assembly.GetName().Version.ToString(), (string)resp["versione_ws"]);
		}

		// W18: GetLogDalveria zips today's .txt log and the dated .zip archives inside [start, end]; other files and
		// dates are left out; a reversed range is 400, a range without files 404.
		[Fact]
		public async Task W18_GetLogDalveriaZipsLogFilesBetweenDates()
		{
			// Archive names use the local date as yyyyMMdd, matching the range sent below.
			DateTime today = DateTime.Now.Date;
			string inRange = "dalveria." + today.AddDays(-3).ToString("yyyyMMdd") + ".zip";
			File.WriteAllText(Path.Combine(ws.DalveriaLogDir, "dalveria.txt"), "oggi");
			File.WriteAllText(Path.Combine(ws.DalveriaLogDir, inRange), "archivio");
			// Day -30 is outside the requested range of -5..0, and altro.log does not follow the
			// dalveria naming. Neither file should appear in the zip.
			File.WriteAllText(Path.Combine(ws.DalveriaLogDir, "dalveria." + today.AddDays(-30).ToString("yyyyMMdd") + ".zip"), "vecchio");
			File.WriteAllText(Path.Combine(ws.DalveriaLogDir, "altro.log"), "altro");

			// Newtonsoft serializes the anonymous object's dates for the service to bind into
			// start and end.
			HttpResponseMessage r = await ws.PostAsync("/api/web/GetLogDalveria", new { start = today.AddDays(-5), end = today });
			Assert.Equal(HttpStatusCode.OK, r.StatusCode);
			Assert.Equal("application/zip", r.Content.Headers.ContentType.MediaType);
			using (ZipArchive zip = new ZipArchive(await r.Content.ReadAsStreamAsync()))
			{
				// Only entry names are compared, sorted on both sides so archive order does not
				// matter.
				Assert.Equal(new[] { "dalveria.txt", inRange }.OrderBy(s => s), zip.Entries.Select(e => e.Name).OrderBy(s => s));
				using (StreamReader reader = new StreamReader(zip.GetEntry(inRange).Open()))
				{
					Assert.Equal("archivio", reader.ReadToEnd());
				}
			}

			// End before start is rejected with 400.
			Assert.Equal(HttpStatusCode.BadRequest, (await ws.PostAsync("/api/web/GetLogDalveria", new { start = today, end = today.AddDays(-1) })).StatusCode);
			// A range matching no files gives 404 with the plain-text body checked below.
			HttpResponseMessage none = await ws.PostAsync("/api/web/GetLogDalveria", new { start = today.AddDays(-400), end = today.AddDays(-300) });
			Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);
			Assert.Equal("NoFilesFound", await none.Content.ReadAsStringAsync());
		}
	}
}
