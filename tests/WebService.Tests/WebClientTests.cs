using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DALVERIA.Talrilix;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebService.Tests
{
	// W3-W11, W13, W17: the web client's endpoints (/api/web/...) through the in-process host (WebServiceFixture), with
	// JSON bodies as the web client sends them and device data written by the gateway's ingestion path (/api/dalveria/...).
	[Collection(WebServiceCollection.Name)]
	public class WebClientTests
	{
		private const long AdminId = 1; // seed of StatoImpianto.sql: admin / admin, level 3
		/// <summary>
		/// Static because xUnit builds a new instance of the class for each test, and the counter
		/// has to keep names distinct across all of them.
		/// </summary>
		private static int counter;

		private readonly WebServiceFixture ws;

		public WebClientTests(WebServiceFixture ws)
		{
			this.ws = ws;
		}

		private static string Unique(string prefix)
		{
			// The databases live for the whole collection, so every name a test creates must
			// differ from all earlier ones. The name is the milliseconds of the day plus the
			// atomic counter: "w3dis" at 14:23:05.123 with counter 7 gives "w3dis1423051237". Two
			// calls in the same millisecond still differ.
			return prefix + DateTime.UtcNow.ToString("HHmmssfff") + Interlocked.Increment(ref counter);
		}

		// POSTs to /api/web/<controller>, checks the status and returns the JSON answer (null when empty).
		private async Task<JToken> Web(string controller, object body, HttpStatusCode status = HttpStatusCode.OK)
		{
			HttpResponseMessage r = await ws.PostAsync("/api/web/" + controller, body);
			string text = await r.Content.ReadAsStringAsync();
			// Assert.True with a message rather than Assert.Equal, so a failure shows the status
			// code and the body the service sent.
			Assert.True(status == r.StatusCode, controller + ": " + (int)r.StatusCode + " " + text);
			// A bare body such as "true" parses to a JValue, and DelConfigurazioneById's answer
			// relies on that.
			return text.Length == 0 ? null : JToken.Parse(text);
		}

		private async Task Gateway(string controller, object body)
		{
			Assert.Equal(HttpStatusCode.OK, (await ws.PostAsync("/api/dalveria/" + controller, body)).StatusCode);
		}

		private Task<JToken> Login(string username, string password)
		{
			return Web("Login", new { username, password });
		}

		private async Task<long> NewUser(string username, string password, int flagDisabilitato = 0)
		{
			// A null id makes InsUpdtUtente insert. Level 2 keeps the user out of lists filtered
			// at level 1 (see W4).
			JToken r = await Web("InsUpdtUtente", new { id = (long?)null, username, password, nome = "Nome " + username, cognome = "Cognome", email = username + "@example.com",
				id_livello_profilo = 2, flag_gest_anagrafiche = 0, flag_gest_comandi = 1, flag_gest_parametri_setup = 0, flag_disabilitato = flagDisabilitato });
			// The (int?) cast gives null both for a missing err_code and for a JSON null, so
			// either one passes.
			Assert.Null((int?)r["err_code"]);
			return (long)r["id"];
		}

		// a time the service took from its clock (local time)
		private static void AssertRecent(DateTime t)
		{
			// DateTime.Now, not UtcNow, because the service stamps local time. The window runs
			// from two minutes back, which covers the time the test took to get here, to five
			// seconds ahead.
			Assert.InRange(t, DateTime.Now.AddMinutes(-2), DateTime.Now.AddSeconds(5));
		}

		private static DateTime Local(int unixSeconds)
		{
			// Packet timestamps are Unix seconds and the service shows them in local time. Unix
			// second 0, for example, compares equal to 1970-01-01 00:00 UTC converted to the
			// machine's zone.
			return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
		}

		// A device with two slaves as the gateway writes it: configuration, operating status (device: diagnostic 0x0A,
		// macro 1, state "2", alarm 1; slave 1: macro 3, state "4", alarms 1 and 3), variables 5 and 6 of slave 1,
		// setup parameter 7 of slave 1 echoed (value "70") and requested ("75").
		private async Task WriteDevice(string device, int ts)
		{
			// The two entries of SlavesType become id_slave 1 (SLA) and id_slave 2 (SLB), as
			// GetSlaves lists them.
			await Gateway("ConfDispositivo", new DalleDexConfig { DeviceIdCode = device, DeviceType = "TST", NumOfSlaves = 2, TimeStamp = ts, SlavesType = new List<string> { "SLA", "SLB" } });
			// slaveId "000" is the device itself (read back as id_slave 0) and "001" is slave 1.
			// The alarm byte sets one bit per alarm: "01" is alarm 1, and "05" (bits 0 and 2) is
			// alarms 1 and 3. The diagnostic byte "0A" reads back as 10.
			await Gateway("StatoOperativo", new DalleDexOpStatus { DeviceIdCode = device, TimeStamp = ts, DiagnosticByte = "0A", SlavesStatus = new[] {
				new SlaveStatus { slaveId = "000", slaveOpMacroStatus = 1, slaveOpStatus = "2", slaveAlarms = "01" },
				new SlaveStatus { slaveId = "001", slaveOpMacroStatus = 3, slaveOpStatus = "4", slaveAlarms = "05" } } });
			await Gateway("VariabiliProcesso", new DalleDexProcVar { DeviceIdCode = device, TimeStamp = ts, SlaveVars = new[] {
				new SlaveVariables { slaveId = "001", variables = new[] { new Variable { varId = "5", varValue = "123" }, new Variable { varId = "6", varValue = "-4" } } } } });
			await Gateway("EchoParametriSetup", new DalleDexParAck { DeviceIdCode = device, TimeStamp = ts, SlavePars = new[] {
				new SlaveParameters { slaveId = "001", parameters = new[] { new Param { parId = "7", parValue = "70" } } } } });
			// The requested value also goes through the gateway path, so parameter 7 has both an
			// echoed and a requested value.
			await Gateway("SetParametriSetup", new NorleVia { DeviceIdCode = device, TimeStamp = ts, SlaveIdDest = "001", Params = new List<Param> { new Param { parId = "7", parValue = "75" } } });
			// DbTask writes status and variables asynchronously
			ws.WaitForRows(WebServiceFixture.StatoImpiantoDb, $"SELECT 1 FROM RT_VARIABILI WHERE MATRICOLA_DISPOSITIVO = '{device}'", rows => rows.Count == 2);
			ws.WaitForRows(WebServiceFixture.StatoImpiantoDb, $"SELECT 1 FROM RT_ALLARMI WHERE MATRICOLA_DISPOSITIVO = '{device}'", rows => rows.Count == 3);
		}

		/// <summary>
		/// Everything is fixed except the device's alarm byte, so successive packets differ only in
		/// which alarm is active.
		/// </summary>
		private static DalleDexOpStatus Status(string device, int ts, string deviceAlarms)
		{
			return new DalleDexOpStatus { DeviceIdCode = device, TimeStamp = ts, DiagnosticByte = "00", SlavesStatus = new[] {
				new SlaveStatus { slaveId = "000", slaveOpMacroStatus = 1, slaveOpStatus = "1", slaveAlarms = deviceAlarms },
				new SlaveStatus { slaveId = "001", slaveOpMacroStatus = 1, slaveOpStatus = "1", slaveAlarms = "00" } } };
		}

		// W3: admin logs in with the seeded password; a wrong password and a disabled user get no user data; a user row
		// changed behind the service's back fails the integrity check (err_code 2).
		[Fact]
		public async Task W3_LoginChecksPasswordDisabledFlagAndIntegrity()
		{
			JToken admin = await Login("admin", "admin");
			Assert.Equal(AdminId, (long)admin["id"]);
			Assert.Equal(3, (int)admin["id_livello_profilo"]);
			Assert.Null((int?)admin["err_code"]);

			JToken wrong = await Login("admin", "sbagliata");
			// A wrong password is not an error: the answer is 200 with id 0 and no err_code,
			// unlike the integrity failure below.
			Assert.Equal(0L, (long)wrong["id"]);
			Assert.Null((int?)wrong["err_code"]);

			string disabled = Unique("w3dis");
			await NewUser(disabled, "pw", 1);
			JToken refused = await Login(disabled, "pw");
			Assert.Equal(0L, (long)refused["id"]);
			Assert.Null((int?)refused["err_code"]);

			string user = Unique("w3usr");
			long id = await NewUser(user, "pw");
			Assert.Equal(id, (long)(await Login(user, "pw"))["id"]);
			// The row is changed directly in the database, not through InsUpdtUtente, so the next
			// login must see it as altered.
			ws.Execute(WebServiceFixture.StatoImpiantoDb, $"UPDATE UTENTI SET FLAG_GEST_ANAGRAFICHE = 1 WHERE ID = {id}");
			JToken tampered = await Login(user, "pw");
			Assert.Equal(0L, (long)tampered["id"]);
			Assert.Equal(2, (int)tampered["err_code"]);
		}

		// W4: a new user is listed with valid integrity; an update without password keeps the old one, an update with
		// password replaces it; a username already taken is refused with err_code 1 on insert and on update;
		// UpdatePasswordUtente changes the password only with the right old one (a wrong one: err_code 1).
		[Fact]
		public async Task W4_UsersInsertUpdateDuplicateAndPassword()
		{
			string user = Unique("w4u");
			long id = await NewUser(user, "primo");
			// The level in the body filters the list: a level 2 user is listed for level 3 and not
			// for level 1.
			JToken listed = (await Web("GetUtenti", new { id_livello_profilo = 3 }))["utenti"].Single(u => (long)u["id"] == id);
			Assert.Equal(user, (string)listed["username"]);
			Assert.Equal(1, (int)listed["flag_integrita_dati"]);
			Assert.DoesNotContain((await Web("GetUtenti", new { id_livello_profilo = 1 }))["utenti"], u => (long)u["id"] == id);

			// There is no password property at all. The login below with "primo" proves the stored
			// password is kept.
			object update = new { id, username = user, nome = "Mario", cognome = "Rossi", email = "m@r.it", id_livello_profilo = 2,
				flag_gest_anagrafiche = 1, flag_gest_comandi = 1, flag_gest_parametri_setup = 1, flag_disabilitato = 0 };
			Assert.Equal(id, (long)(await Web("InsUpdtUtente", update))["id"]);
			JToken logged = await Login(user, "primo");
			Assert.Equal(id, (long)logged["id"]);
			Assert.Equal("Mario", (string)logged["nome"]);
			Assert.Equal(1, (int)logged["flag_gest_parametri_setup"]);

			Assert.Equal(id, (long)(await Web("InsUpdtUtente", new { id, username = user, password = "secondo", id_livello_profilo = 2,
				flag_gest_anagrafiche = 0, flag_gest_comandi = 0, flag_gest_parametri_setup = 0, flag_disabilitato = 0 }))["id"]);
			Assert.Equal(id, (long)(await Login(user, "secondo"))["id"]);

			// No id, so this is an insert. The refusal comes as 500 with err_code 1 in the body,
			// which Web still parses.
			JToken dupInsert = await Web("InsUpdtUtente", new { username = user, password = "x", id_livello_profilo = 1, flag_gest_anagrafiche = 0,
				flag_gest_comandi = 0, flag_gest_parametri_setup = 0, flag_disabilitato = 0 }, HttpStatusCode.InternalServerError);
			Assert.Equal(1, (int)dupInsert["err_code"]);
			long other = await NewUser(Unique("w4o"), "x");
			JToken dupUpdate = await Web("InsUpdtUtente", new { id = other, username = user, id_livello_profilo = 2, flag_gest_anagrafiche = 0,
				flag_gest_comandi = 0, flag_gest_parametri_setup = 0, flag_disabilitato = 0 }, HttpStatusCode.InternalServerError);
			Assert.Equal(1, (int)dupUpdate["err_code"]);

			JToken changed = await Web("UpdatePasswordUtente", new { id, password = "secondo", nuova_password = "terzo" });
			Assert.Null((int?)changed["err_code"]);
			Assert.Equal(id, (long)(await Login(user, "terzo"))["id"]);
			Assert.Equal(0L, (long)(await Login(user, "secondo"))["id"]);
			// A wrong old password is refused with 500, and the login after it shows the password
			// did not change.
			Assert.Equal(1, (int)(await Web("UpdatePasswordUtente", new { id, password = "sbagliata", nuova_password = "quarto" }, HttpStatusCode.InternalServerError))["err_code"]);
			Assert.Equal(id, (long)(await Login(user, "terzo"))["id"]);
		}

		// W5: a unit preference is inserted the first time and updated the next, and read back per user.
		[Fact]
		public async Task W5_UnitPreferenceSetAndRead()
		{
			long user = await NewUser(Unique("w5u"), "pw");
			await Web("InsUpdtUnitaMisuraUtente", new { id_utente = user, preferenze = new[] { new { id_categoria = 1, id_unita_misura = 2 }, new { id_categoria = 2, id_unita_misura = 5 } } });
			// Only category 1 is sent, yet category 2 must keep 5: preferences are merged per
			// category, not replaced as a set.
			await Web("InsUpdtUnitaMisuraUtente", new { id_utente = user, preferenze = new[] { new { id_categoria = 1, id_unita_misura = 3 } } });

			JToken prefs = (await Web("GetCategorieUnitaMisuraByUtente", new { id_utente = user }))["preferenze"];
			Assert.Equal(new[] { "1:3", "2:5" }, prefs.Select(p => p["id_categoria"] + ":" + p["id_unita_misura"]).ToArray());
			// An id far beyond the users created here. An unknown user gives an empty list, not an
			// error.
			Assert.Empty((await Web("GetCategorieUnitaMisuraByUtente", new { id_utente = AdminId + 100000 }))["preferenze"]);
		}

		// W6: a new machine gets an id, is listed, and is updated under that id.
		[Fact]
		public async Task W6_MachineInsertListUpdate()
		{
			string name = Unique("Linea ");
			long id = (long)(await Web("InsUpdtMacchina", new { id = (long?)null, descrizione = name, id_impianto = 7, flag_dismesso = 0 }))["id"];
			Assert.True(id > 0);
			// A null body is sent with no content at all.
			JToken listed = (await Web("GetMacchine", null))["macchine"].Single(m => (long)m["id"] == id);
			Assert.Equal(name, (string)listed["descrizione"]);
			Assert.Equal(7L, (long)listed["id_impianto"]);

			Assert.Equal(id, (long)(await Web("InsUpdtMacchina", new { id, descrizione = name + " B", id_impianto = 7, flag_dismesso = 1 }))["id"]);
			listed = (await Web("GetMacchine", null))["macchine"].Single(m => (long)m["id"] == id);
			Assert.Equal(name + " B", (string)listed["descrizione"]);
			Assert.Equal(1, (int)listed["flag_dismesso"]);
		}

		// W7: a device written by the gateway is renamed, moved to a machine and flagged; the list shows it; an unknown
		// device is not updated (500).
		[Fact]
		public async Task W7_DeviceUpdateAndList()
		{
			string device = Unique("W7D");
			int ts = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			await Gateway("ConfDispositivo", new DalleDexConfig { DeviceIdCode = device, DeviceType = "TST", NumOfSlaves = 1, TimeStamp = ts, SlavesType = new List<string> { "SLA" } });
			long machine = (long)(await Web("InsUpdtMacchina", new { descrizione = Unique("M7 "), id_impianto = 1, flag_dismesso = 0 }))["id"];

			await Web("UpdateDispositivo", new { matricola_dispositivo = device, nome = "Caldaia", id_macchina = machine, flag_disabilitato = 1, flag_dismesso = 0 });
			JToken listed = (await Web("GetDispositivi", null))["dispositivi"].Single(d => (string)d["matricola_dispositivo"] == device);
			Assert.Equal("Caldaia", (string)listed["nome"]);
			Assert.Equal("TST", (string)listed["tipo_dispositivo"]);
			Assert.Equal(machine, (long)listed["id_macchina"]);
			Assert.Equal(1, (int)listed["flag_disabilitato"]);
			AssertRecent((DateTime)listed["ts_prima_connessione"]);

			// 500 because the gateway never wrote this serial number.
			await Web("UpdateDispositivo", new { matricola_dispositivo = Unique("W7X"), nome = "x", id_macchina = 0, flag_disabilitato = 0, flag_dismesso = 0 }, HttpStatusCode.InternalServerError);

			// while the device's status packets are being written (DbTask), the web client's updates answer at once
			// (no transaction waits for another that waits for it)
			System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
			List<Task<HttpResponseMessage>> posts = new List<Task<HttpResponseMessage>>();
			for (int i = 1; i <= 60; i++)
			{
				// Alternating alarm bytes make every packet change the alarm rows. The timestamps
				// rise with i.
				posts.Add(ws.PostAsync("/api/dalveria/StatoOperativo", Status(device, ts + i, i % 2 == 0 ? "01" : "02")));
				posts.Add(ws.PostAsync("/api/web/UpdateDispositivo", new { matricola_dispositivo = device, nome = "Caldaia " + i, id_macchina = machine, flag_disabilitato = 0, flag_dismesso = 0 }));
				// Delays of 0, 1 and 2 ms vary how the status writes and the updates overlap.
				await Task.Delay(i % 3);
			}
			Assert.All(await Task.WhenAll(posts), a => Assert.Equal(HttpStatusCode.OK, a.StatusCode));
			// This packet is later than every packet of the loop and carries alarm 3 only. Exactly
			// one row for alarm 3 must appear.
			await Gateway("StatoOperativo", Status(device, ts + 100, "04"));
			Assert.Single(ws.WaitForRows(WebServiceFixture.StatoImpiantoDb, $"SELECT 1 FROM RT_ALLARMI WHERE MATRICOLA_DISPOSITIVO = '{device}' AND ID_ALLARME = 3", rows => rows.Count == 1));
			// The bound covers the whole exchange, including the wait above. Requests blocking
			// each other until a timeout would exceed it.
			Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10), "took " + sw.Elapsed);
		}

		// W8: a slave is renamed; GetSlaves groups the slaves by device in id order; GetMacrostatiSlaves returns the
		// macro-states DbTask wrote from the gateway's status packet.
		[Fact]
		public async Task W8_SlaveUpdateListAndMacrostates()
		{
			string device = Unique("W8D");
			int ts = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			await WriteDevice(device, ts);
			// id_slave 2 is the second slave (SLB), which received no status.
			await Web("UpdateSlave", new { matricola_dispositivo = device, id_slave = 2, nome = "Pompa" });

			JToken slaves = (await Web("GetSlaves", null))["dispositivi"].Single(d => (string)d["matricola_dispositivo"] == device)["slaves"];
			// Slave 1 has no name, so it shows as empty after the last colon.
			Assert.Equal(new[] { "1:SLA:", "2:SLB:Pompa" }, slaves.Select(s => s["id_slave"] + ":" + s["tipo_slave"] + ":" + s["nome"]).ToArray());
			AssertRecent((DateTime)slaves[0]["ts_ultimo_aggiornamento"]);

			JToken macro = (await Web("GetMacrostatiSlaves", null))["dispositivi"].Single(d => (string)d["matricola_dispositivo"] == device)["macrostati"];
			// Only "1:3" appears. The device's own entry ("000") is not listed, and neither is
			// slave 2, which sent no status.
			Assert.Equal(new[] { "1:3" }, macro.Select(m => m["id_slave"] + ":" + m["macrostato"]).ToArray());
		}

		// W9: the live data of a device written through the ingestion path: the device's and a slave's state, variables
		// and active alarms, one variable, variables of several slaves filtered by id, setup values, last commands.
		[Fact]
		public async Task W9_LiveDataOfDeviceWrittenByGateway()
		{
			string device = Unique("W9D");
			// Thirty seconds back, so that ts_invio equal to Local(ts) proves the time comes from
			// the packet, not from the service clock.
			int ts = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 30;
			await WriteDevice(device, ts);
			await Gateway("InsComando", new LanneTo { UserIdCode = AdminId.ToString(), DeviceIdCode = device, TimeStamp = ts, SlaveIdDest = "001", CmdId = "START", CmdNum = "41", CmdParams = new List<string> { "10" } });
			await Gateway("InsComando", new LanneTo { UserIdCode = AdminId.ToString(), DeviceIdCode = device, TimeStamp = ts, SlaveIdDest = "000", CmdId = "STOP", CmdNum = "42" });
			// Only command 41 is acknowledged; 42 keeps no result.
			await Gateway("AckComando", new DalleDexCmdAck { DeviceIdCode = device, TimeStamp = ts, CmdId = "START", CmdNum = "41", CmdResult = "OK", SlaveIdDest = "001" });

			JToken master = await Web("GetDettaglioByDispSlave", new { matricola_dispositivo = device, id_slave = 0 });
			Assert.Equal(10, (int)master["stato_operativo"]["stato_diagnostico"]);
			Assert.Equal(1, (int)master["stato_operativo"]["macrostato"]);
			Assert.Equal("2", (string)master["stato_operativo"]["stato_operativo"]);
			Assert.Equal(Local(ts), (DateTime)master["stato_operativo"]["ts_invio"]);
			Assert.Equal(new[] { 1 }, master["allarmi"].Select(a => (int)a["id_allarme"]).ToArray());

			JToken slave = await Web("GetDettaglioByDispSlave", new { matricola_dispositivo = device, id_slave = 1 });
			Assert.Equal(3, (int)slave["stato_operativo"]["macrostato"]);
			Assert.Equal("4", (string)slave["stato_operativo"]["stato_operativo"]);
			Assert.Equal(new[] { "5=123", "6=-4" }, slave["variabili"].Select(v => v["id_variabile"] + "=" + v["valore_variabile"]).ToArray());
			Assert.Equal(Local(ts), (DateTime)slave["variabili"][0]["ts_invio"]);
			Assert.Equal(new[] { 1, 3 }, slave["allarmi"].Select(a => (int)a["id_allarme"]).ToArray());

			JToken one = await Web("GetVariabileRicevuta", new { matricola_dispositivo = device, id_slave = 1, id_variabile = 6 });
			Assert.Equal("-4", (string)one["valore_variabile"]);

			// Slave 2 asks for variable 5, which it does not have. Only slave 1's answer is
			// checked.
			JToken several = (await Web("GetVariabiliSlaves", new { matricola_dispositivo = device, slaves = new[] { new { id_slave = 1, id_variabili = new[] { 5 } }, new { id_slave = 2, id_variabili = new[] { 5 } } } }))["slaves"];
			Assert.Equal("123", (string)several.Single(s => (int)s["id_slave"] == 1)["variabili"].Single()["valore_variabile"]);

			JToken param = (await Web("GetParametriSetupByDispSlave", new { matricola_dispositivo = device, id_slave = 1 }))["parametri"].Single();
			// valore_parametro is the echoed value and valore_setup the requested one.
			Assert.Equal(new[] { "7", "70", "75" }, new[] { (string)param["id_parametro"], (string)param["valore_parametro"], (string)param["valore_setup"] });
			Assert.NotNull((DateTime?)param["ts_ricezione"]);
			Assert.NotNull((DateTime?)param["ts_setup"]);

			JToken comandi = (await Web("GetComandiByDisp", new { matricola_dispositivo = device }))["comandi"];
			// Both commands carry the same timestamp. 42, sent last, comes first and has an empty
			// result.
			Assert.Equal(new[] { "42:STOP:", "41:START:OK" }, comandi.Select(c => c["progr_comando"] + ":" + c["id_comando"] + ":" + c["cod_esito"]).ToArray());
			Assert.Equal("10", (string)comandi[1]["param_1"]);
			// num_comandi limits the answer to that many commands.
			Assert.Single((await Web("GetComandiByDisp", new { matricola_dispositivo = device, num_comandi = 1 }))["comandi"]);
		}

		// W10: a device exported with GetDispositivoRt is refused while it is connected (DispConn) and, once disconnected,
		// without forceInsert (DispExists); with forceInsert, or under a new serial number, it is written back whole.
		[Fact]
		public async Task W10_DeviceCloneExportAndImport()
		{
			string device = Unique("W10D");
			await WriteDevice(device, (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
			await Web("UpdateSlave", new { matricola_dispositivo = device, id_slave = 1, nome = "Bruciatore" });
			JToken export = await Web("GetDispositivoRt", new { matricola_dispositivo = device });
			Assert.Equal(device, (string)export["dispositivo"]["matricola_dispositivo"]);
			Assert.Equal(2, export["slaves"].Count());
			Assert.Equal(2, export["variabili"].Count());
			Assert.Equal(3, export["allarmi"].Count());
			Assert.Single(export["parametri"]);
			Assert.Single(export["statiOperativiSlaves"]);

			// forceInsert does not override the connection check.
			HttpResponseMessage conn = await ws.PostAsync("/api/web/InsDispositivoRt", new { dispositivo = export, forceInsert = true });
			Assert.Equal(HttpStatusCode.BadRequest, conn.StatusCode);
			Assert.Equal("DispConn", await conn.Content.ReadAsStringAsync());

			// disconnected as DbTask would find it: no status for longer than the timeout
			ws.Execute(WebServiceFixture.StatoImpiantoDb, $"UPDATE DISPOSITIVI SET FLAG_DISCONNESSO = 1, TS_RICEZIONE_STATO = '2020-01-01 00:00:00', NOME = 'cambiato' WHERE MATRICOLA_DISPOSITIVO = '{device}'");
			ws.Execute(WebServiceFixture.StatoImpiantoDb, $"DELETE FROM RT_VARIABILI WHERE MATRICOLA_DISPOSITIVO = '{device}'");
			HttpResponseMessage exists = await ws.PostAsync("/api/web/InsDispositivoRt", new { dispositivo = export, forceInsert = false });
			Assert.Equal(HttpStatusCode.BadRequest, exists.StatusCode);
			Assert.Equal("DispExists", await exists.Content.ReadAsStringAsync());

			Assert.Equal(HttpStatusCode.OK, (await ws.PostAsync("/api/web/InsDispositivoRt", new { dispositivo = export, forceInsert = true })).StatusCode);
			// Equal exports before and after prove the import writes back every part, name and
			// variables included.
			Assert.True(JToken.DeepEquals(export, await Web("GetDispositivoRt", new { matricola_dispositivo = device })));

			string clone = Unique("W10C");
			// The export is changed in place. Under a serial that does not exist, the import needs
			// no forceInsert.
			export["dispositivo"]["matricola_dispositivo"] = clone;
			Assert.Equal(HttpStatusCode.OK, (await ws.PostAsync("/api/web/InsDispositivoRt", new { dispositivo = export, forceInsert = false })).StatusCode);
			JToken cloned = await Web("GetDispositivoRt", new { matricola_dispositivo = clone });
			// The slave name set before the export travels with the clone.
			Assert.Equal(new[] { "1:Bruciatore", "2:" }, cloned["slaves"].Select(s => s["id_slave"] + ":" + s["nome_slave"]).ToArray());
			Assert.Equal(new[] { "5=123", "6=-4" }, cloned["variabili"].Select(v => v["id_variabile"] + "=" + v["valore_variabile"]).ToArray());
			JToken slave = await Web("GetDettaglioByDispSlave", new { matricola_dispositivo = clone, id_slave = 1 });
			Assert.Equal(new[] { 1, 3 }, slave["allarmi"].Select(a => (int)a["id_allarme"]).ToArray());
			Assert.Equal(3, (int)slave["stato_operativo"]["macrostato"]);
		}

		// W11: a configuration is inserted, listed, updated, deleted; deleting it again fails (500, false).
		[Fact]
		public async Task W11_ConfigurationInsertListUpdateDelete()
		{
			string name = Unique("Conf ");
			// sottotipo_dispositivo is sent as the string "2" and listed as the number 2. A null
			// descrizione stays null.
			object body = new { id = (long?)null, nome = name, descrizione = (string)null, json_configurazione = "{\"a\":1}", tipo_dispositivo = "TST", sottotipo_dispositivo = "2", firmware = "1.0", id_utente = (int)AdminId };
			long id = (long)(await Web("InsUpdtConfigurazione", body))["id"];
			JToken listed = (await Web("GetConfigurazioni", null))["configurazioni"].Single(c => (long)c["id"] == id);
			Assert.Equal(name, (string)listed["nome"]);
			Assert.Null((string)listed["descrizione"]);
			Assert.Equal(2L, (long)listed["sottotipo_dispositivo"]);
			Assert.Equal("{\"a\":1}", (string)listed["json_configurazione"]);
			AssertRecent((DateTime)listed["ts_creazione"]);

			long other = await NewUser(Unique("w11u"), "pw");
			Assert.Equal(id, (long)(await Web("InsUpdtConfigurazione", new { id, nome = name, descrizione = "nuova", json_configurazione = "{\"a\":2}", tipo_dispositivo = "TST", sottotipo_dispositivo = "2", firmware = "1.1", id_utente = other }))["id"]);
			listed = (await Web("GetConfigurazioni", null))["configurazioni"].Single(c => (long)c["id"] == id);
			// The creator stays the admin; only the last updater becomes the new user.
			Assert.Equal(new[] { "nuova", "1.1", AdminId.ToString(), other.ToString() },
				new[] { (string)listed["descrizione"], (string)listed["firmware"], (string)listed["id_utente_creazione"], (string)listed["id_utente_ultimo_aggiornamento"] });

			// The answer is a bare JSON boolean, not an object.
			Assert.True((bool)await Web("DelConfigurazioneById", new { id_configurazione = id }));
			Assert.DoesNotContain((await Web("GetConfigurazioni", null))["configurazioni"], c => (long)c["id"] == id);
			// The second delete finds nothing and answers 500 with false.
			Assert.False((bool)await Web("DelConfigurazioneById", new { id_configurazione = id }, HttpStatusCode.InternalServerError));
		}

		// W13: CleanParametriSetup clears the values requested for one slave; the echoed values and the other slaves stay.
		[Fact]
		public async Task W13_CleanSetupValuesOfOneSlave()
		{
			string device = Unique("W13D");
			int ts = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			await WriteDevice(device, ts);
			// A requested value for slave 2, to show that cleaning slave 1 leaves it in place.
			await Gateway("SetParametriSetup", new NorleVia { DeviceIdCode = device, TimeStamp = ts, SlaveIdDest = "002", Params = new List<Param> { new Param { parId = "7", parValue = "20" } } });

			// This endpoint takes the gateway's field names; SlaveIdDest "001" addresses id_slave
			// 1.
			await Web("CleanParametriSetup", new { DeviceIdCode = device, SlaveIdDest = "001" });
			JToken cleaned = (await Web("GetParametriSetupByDispSlave", new { matricola_dispositivo = device, id_slave = 1 }))["parametri"].Single();
			Assert.Equal("70", (string)cleaned["valore_parametro"]);
			Assert.Null((string)cleaned["valore_setup"]);
			Assert.Null((DateTime?)cleaned["ts_setup"]);
			JToken kept = (await Web("GetParametriSetupByDispSlave", new { matricola_dispositivo = device, id_slave = 2 }))["parametri"].Single();
			Assert.Equal("20", (string)kept["valore_setup"]);
		}

		// W13: while the plant database cannot be used (an empty one without tables, then its folder missing, as the
		// service finds them from its working directory) the clean request answers 500, not as done.
		[Fact]
		public async Task W13_CleanFailsWhilePlantDatabaseCannotBeUsed()
		{
			// The same request with the real database answers 200, so the 500s below come from the
			// database alone.
			await Web("CleanParametriSetup", new { DeviceIdCode = "W13X", SlaveIdDest = "001" }); // nothing to clean: done
			string cwd = Directory.GetCurrentDirectory();
			// empty is the "vuota" folder, which holds Databases/StatoImpianto but no database
			// file.
			string empty = Directory.CreateDirectory(Path.Combine(ws.WorkDir, "vuota", "Databases", "StatoImpianto")).Parent.Parent.FullName;
			try
			{
				// From "vuota" the relative database path finds its folder but no file. From
				// "vuota/Databases" the folder itself is missing.
				foreach (string dir in new[] { empty, Path.Combine(empty, "Databases") })
				{
					// Microsoft.Data.Sqlite pools connections by connection string. With a
					// relative path, a pooled connection would still reach the database opened
					// from the previous directory.
					SqliteConnection.ClearAllPools();
					// The current directory is process-wide; the single serialized collection is
					// what allows changing it.
					Directory.SetCurrentDirectory(dir);
					await Web("CleanParametriSetup", new { DeviceIdCode = "W13X", SlaveIdDest = "001" }, HttpStatusCode.InternalServerError);
				}
			}
			finally
			{
				// Restored in finally, and the pools are cleared again, so later tests neither run
				// from the empty folder nor reuse its connections.
				Directory.SetCurrentDirectory(cwd);
				SqliteConnection.ClearAllPools();
			}
		}

		// W17: a user takes and refreshes a device lock; another user finds it held (with the holder's name) and cannot
		// release it; after release the other takes it; a lock left without keep-alive for 120 s is taken over.
		[Fact]
		public async Task W17_DeviceLockTakeRefreshReleaseHeldAndExpired()
		{
			string device = Unique("W17D");
			string holder = Unique("w17a");
			long a = await NewUser(holder, "pw");
			long b = await NewUser(Unique("w17b"), "pw");
			// flag_chiudi 1 releases the lock; 0 takes or refreshes it.
			Func<long, int, Task<JToken>> req = (user, chiudi) => Web("ReqLockGestioneDispositivo", new { matricola_dispositivo = device, id_utente = user, flag_chiudi = chiudi });

			Assert.Equal(1, (int)(await req(a, 0))["flag_esito"]);
			// The holder asking again refreshes the lock and is still granted.
			Assert.Equal(1, (int)(await req(a, 0))["flag_esito"]);
			JToken held = await req(b, 0);
			Assert.Equal(0, (int)held["flag_esito"]);
			Assert.Equal(holder, (string)held["username"]);
			Assert.Equal("Nome " + holder, (string)held["nome"]);
			// Only the holder can release.
			Assert.Equal(0, (int)(await req(b, 1))["flag_esito"]);

			Assert.Equal(1, (int)(await req(a, 1))["flag_esito"]);
			Assert.Equal(1, (int)(await req(b, 0))["flag_esito"]);
			Assert.Equal(b, (long)ws.Query(WebServiceFixture.StatoImpiantoDb, $"SELECT ID_UTENTE FROM RT_LOCK_DISPOSITIVI WHERE MATRICOLA_DISPOSITIVO = '{device}'").Single()[0]);

			// Local time, as the service stamps TS_KEEPALIVE. 121 s is just past the 120 s limit.
			ws.Execute(WebServiceFixture.StatoImpiantoDb, $"UPDATE RT_LOCK_DISPOSITIVI SET TS_KEEPALIVE = datetime('now', 'localtime', '-121 seconds') WHERE MATRICOLA_DISPOSITIVO = '{device}'");
			// The expired lock goes to a, and b, its former holder, is then refused.
			Assert.Equal(1, (int)(await req(a, 0))["flag_esito"]);
			Assert.Equal(0, (int)(await req(b, 0))["flag_esito"]);
		}
	}
}
