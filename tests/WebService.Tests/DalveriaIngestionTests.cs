using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DALVERIA.Talrilix;
using Xunit;

namespace WebService.Tests
{
	// W15: the gateway-ingestion endpoints (/api/dalveria/...) with the JSON types the gateway (DALVERIA.Talrilix TalrilixProcessor)
	// posts, through the in-process host (WebServiceFixture); what they store is read back from the StatoImpianto database.
	[Collection(WebServiceCollection.Name)]
	public class DalveriaIngestionTests
	{
		private const string Db = WebServiceFixture.StatoImpiantoDb;
		private const int DeviceTs = 1767225600; // 2026-01-01T00:00:00Z, the device's send time
		/// <summary>
		/// Shared by all tests of the class, and incremented with Interlocked.
		/// </summary>
		private static int counter;

		private readonly WebServiceFixture ws;

		public DalveriaIngestionTests(WebServiceFixture ws)
		{
			this.ws = ws;
		}

		// a 17-character device id, as in the frames
		private static string NewDevice()
		{
			// "W15" (3 characters) plus HHmmssfff (9) plus a 5-digit counter makes 17 characters.
			// The counter keeps ids distinct within the same millisecond.
			return "W15" + DateTime.UtcNow.ToString("HHmmssfff") + Interlocked.Increment(ref counter).ToString("00000");
		}

		private async Task Post(string controller, object body, HttpStatusCode status = HttpStatusCode.OK)
		{
			HttpResponseMessage r = await ws.PostAsync("/api/dalveria/" + controller, body);
			// The message names the endpoint and the status it actually answered.
			Assert.True(status == r.StatusCode, controller + ": " + (int)r.StatusCode);
		}

		private static DalleDexConfig Config(string device, params string[] slaveTypes)
		{
			// NumOfSlaves always equals the number of types given.
			return new DalleDexConfig { DeviceIdCode = device, DeviceType = "TST", TimeStamp = DeviceTs, NumOfSlaves = slaveTypes.Length, SlavesType = slaveTypes.ToList() };
		}

		private static LanneTo Command(string device, string cmdNum, params string[] cmdParams)
		{
			return new LanneTo { UserIdCode = "1", DeviceIdCode = device, TimeStamp = 0, SlaveIdDest = "002", CmdId = "RST", CmdNum = cmdNum, CmdParams = cmdParams.ToList() };
		}

		private static DalleDexParAck Echo(string device, string slaveId, params string[] idEqualsValue)
		{
			return new DalleDexParAck { DeviceIdCode = device, TimeStamp = DeviceTs, SlavePars = new[] { new SlaveParameters { slaveId = slaveId,
				parameters = idEqualsValue.Select(p => new Param { parId = p.Split('=')[0], parValue = p.Split('=')[1] }).ToArray() } } };
		}

		// a time the service took from its clock (local time)
		private static void AssertRecent(object dbValue)
		{
			// The service writes local time, so the window is taken from DateTime.Now. It reaches
			// 2 minutes back and 5 seconds ahead.
			Assert.InRange(DateTime.Parse((string)dbValue, CultureInfo.InvariantCulture), DateTime.Now.AddMinutes(-2), DateTime.Now.AddSeconds(5));
		}

		private string[] Slaves(string device)
		{
			// "as string" turns a NULL name (DBNull) into an empty string. An unnamed slave
			// therefore reads "1:SLA:".
			return ws.Query(Db, $"SELECT ID_SLAVE, TIPO_SLAVE, NOME_SLAVE FROM SLAVES WHERE MATRICOLA_DISPOSITIVO = '{device}' ORDER BY ID_SLAVE")
				.Select(r => r[0] + ":" + r[1] + ":" + (r[2] as string)).ToArray();
		}

		// "ID_PARAMETRO:VALORE_PARAMETRO:VALORE_SETUP" of slave 1
		private string[] Parameters(string device)
		{
			// A NULL column also shows as empty: "9::90" is a parameter with a requested value and
			// no echoed one.
			return ws.Query(Db, $"SELECT ID_PARAMETRO, VALORE_PARAMETRO, VALORE_SETUP FROM RT_PARAMETRI_SETUP WHERE MATRICOLA_DISPOSITIVO = '{device}' AND ID_SLAVE = 1 ORDER BY ID_PARAMETRO")
				.Select(r => r[0] + ":" + (r[1] as string) + ":" + (r[2] as string)).ToArray();
		}

		// W15 ConfDispositivo: a new device is inserted on machine 0 with its type and first-connection time, its slaves get ids 1..N.
		[Fact]
		public async Task W15_ConfDispositivoInsertsDeviceAndSlaves()
		{
			string device = NewDevice();
			await Post("ConfDispositivo", Config(device, "SLA", "SLB"));

			object[] disp = ws.Query(Db, $"SELECT TIPO_DISPOSITIVO, ID_MACCHINA, TS_PRIMA_CONNESSIONE, TS_ULTIMO_AGGIORNAMENTO FROM DISPOSITIVI WHERE MATRICOLA_DISPOSITIVO = '{device}'").Single();
			// SQLite integers come back as long, hence 0L for machine 0.
			Assert.Equal(new object[] { "TST", 0L }, disp.Take(2).ToArray());
			AssertRecent(disp[2]);
			AssertRecent(disp[3]);
			Assert.Equal(new[] { "1:SLA:", "2:SLB:" }, Slaves(device));
		}

		// ConfDispositivo again: same slaves -> only the device's update time changes (slave names and states stay);
		// a slave type changed, or the number of slaves changed -> slaves rebuilt and the slaves' operating states deleted.
		[Fact]
		public async Task ConfDispositivoKeepsSameSlavesAndRebuildsChangedOnes()
		{
			string device = NewDevice();
			await Post("ConfDispositivo", Config(device, "SLA", "SLB"));
			ws.Execute(Db, $"UPDATE SLAVES SET NOME_SLAVE = 'Pompa' WHERE MATRICOLA_DISPOSITIVO = '{device}' AND ID_SLAVE = 1");
			ws.Execute(Db, $"UPDATE DISPOSITIVI SET TS_ULTIMO_AGGIORNAMENTO = '2020-01-01 00:00:00' WHERE MATRICOLA_DISPOSITIVO = '{device}'");
			// A state row whose survival shows whether the slaves were kept or rebuilt.
			ws.Execute(Db, $"INSERT INTO RT_STATI_OPERATIVI_SLAVES (MATRICOLA_DISPOSITIVO, ID_SLAVE, MACROSTATO, STATO_OPERATIVO) VALUES ('{device}', 1, 3, '4')");
			string states = $"SELECT COUNT(*) FROM RT_STATI_OPERATIVI_SLAVES WHERE MATRICOLA_DISPOSITIVO = '{device}'";

			await Post("ConfDispositivo", Config(device, "SLA", "SLB"));
			Assert.Equal(new[] { "1:SLA:Pompa", "2:SLB:" }, Slaves(device));
			Assert.Equal(1L, ws.Query(Db, states).Single()[0]);
			AssertRecent(ws.Query(Db, $"SELECT TS_ULTIMO_AGGIORNAMENTO FROM DISPOSITIVI WHERE MATRICOLA_DISPOSITIVO = '{device}'").Single()[0]);

			await Post("ConfDispositivo", Config(device, "SLA", "SLC"));
			Assert.Equal(new[] { "1:SLA:", "2:SLC:" }, Slaves(device));
			Assert.Equal(0L, ws.Query(Db, states).Single()[0]);

			await Post("ConfDispositivo", Config(device, "SLC"));
			Assert.Equal(new[] { "1:SLC:" }, Slaves(device));
			// Changing the number of slaves leaves a single device row.
			Assert.Single(ws.Query(Db, $"SELECT 1 FROM DISPOSITIVI WHERE MATRICOLA_DISPOSITIVO = '{device}'"));
		}

		// A device removed from DISPOSITIVI while its slaves stayed: its next configuration cannot insert slave 1 again
		// (SLAVES' key), so none of it is stored and the gateway is answered 500.
		[Fact]
		public async Task ConfDispositivoWithASlaveInsertFailingStoresNothingAndAnswers500()
		{
			string device = NewDevice();
			await Post("ConfDispositivo", Config(device, "SLA"));
			// Only the device row is deleted; its slave 1 stays in SLAVES.
			ws.Execute(Db, $"DELETE FROM DISPOSITIVI WHERE MATRICOLA_DISPOSITIVO = '{device}'");

			await Post("ConfDispositivo", Config(device, "SLB", "SLC"), HttpStatusCode.InternalServerError);
			Assert.Empty(ws.Query(Db, $"SELECT 1 FROM DISPOSITIVI WHERE MATRICOLA_DISPOSITIVO = '{device}'"));
			// The original slave stays, and no device row was written back, so nothing of the
			// failed configuration remains.
			Assert.Equal(new[] { "1:SLA:" }, Slaves(device));
		}

		// W15 InsComando: the command sent through the gateway is recorded with its number, slave, the five parameters
		// (missing ones empty), the user and the send time, and no result yet.
		[Fact]
		public async Task W15_InsComandoRecordsCommand()
		{
			string device = NewDevice();
			await Post("InsComando", Command(device, "12", "a", "b"));

			object[] cmd = ws.Query(Db, $"SELECT PROGR_COMANDO, ID_COMANDO, ID_SLAVE, PARAM_1, PARAM_2, PARAM_3, PARAM_4, PARAM_5, ID_UTENTE, COD_ESITO, TS_INVIO, TS_ACK FROM RT_COMANDI WHERE MATRICOLA_DISPOSITIVO = '{device}'").Single();
			// Only "a" and "b" were sent: PARAM_3..PARAM_5 are empty strings, not NULL. COD_ESITO
			// stays NULL until an ack arrives.
			Assert.Equal(new object[] { 12L, "RST", 2L, "a", "b", "", "", "", 1L, DBNull.Value }, cmd.Take(10).ToArray());
			AssertRecent(cmd[10]);
			Assert.Equal(DBNull.Value, cmd[11]);
		}

		// A command the database refuses (no command id: RT_COMANDI.ID_COMANDO is NOT NULL) is not stored and answers 500.
		[Fact]
		public async Task InsComandoNotStoredAnswers500()
		{
			string device = NewDevice();
			LanneTo cmd = Command(device, "12");
			cmd.CmdId = null;
			await Post("InsComando", cmd, HttpStatusCode.InternalServerError);
			Assert.Empty(ws.Query(Db, $"SELECT 1 FROM RT_COMANDI WHERE MATRICOLA_DISPOSITIVO = '{device}'"));
		}

		// W15 AckComando: the device's result goes to the latest command of that device with that (wrapping) number;
		// an ack that matches no command stores nothing and answers 500.
		[Fact]
		public async Task W15_AckComandoStoresResultOnLatestCommandWithThatNumber()
		{
			string device = NewDevice();
			await Post("InsComando", Command(device, "12"));
			await Post("InsComando", Command(device, "12"));
			// CmdNum "0012" matches the stored 12. Of the two commands numbered 12, only the later
			// one gets the result.
			await Post("AckComando", new DalleDexCmdAck { DeviceIdCode = device, TimeStamp = DeviceTs, SlaveIdDest = "002", CmdId = "RST", CmdNum = "0012", CmdResult = "3" });

			List<object[]> cmds = ws.Query(Db, $"SELECT COD_ESITO, TS_ACK FROM RT_COMANDI WHERE MATRICOLA_DISPOSITIVO = '{device}' ORDER BY ID");
			// ORDER BY ID puts the earlier command first; its result and ack time stay NULL.
			Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, cmds[0]);
			Assert.Equal("3", cmds[1][0]);
			AssertRecent(cmds[1][1]);

			// No command has number 13.
			await Post("AckComando", new DalleDexCmdAck { DeviceIdCode = device, SlaveIdDest = "002", CmdId = "RST", CmdNum = "13", CmdResult = "0" }, HttpStatusCode.InternalServerError);
			// The earlier result is still the only one; the failed ack changed nothing.
			Assert.Single(ws.Query(Db, $"SELECT 1 FROM RT_COMANDI WHERE MATRICOLA_DISPOSITIVO = '{device}' AND COD_ESITO IS NOT NULL"));
		}

		// W15 EchoParametriSetup: values echoed by the device are inserted when new, updated when known; a value
		// requested by a user stays.
		[Fact]
		public async Task W15_EchoParametriSetupInsertsThenUpdatesEchoedValues()
		{
			string device = NewDevice();
			await Post("EchoParametriSetup", Echo(device, "001", "7=70", "8=80"));
			Assert.Equal(new[] { "7:70:", "8:80:" }, Parameters(device));
			AssertRecent(ws.Query(Db, $"SELECT TS_RICEZIONE FROM RT_PARAMETRI_SETUP WHERE MATRICOLA_DISPOSITIVO = '{device}' AND ID_PARAMETRO = 7").Single()[0]);

			// Stands for a value requested by a user.
			ws.Execute(Db, $"UPDATE RT_PARAMETRI_SETUP SET VALORE_SETUP = '71' WHERE MATRICOLA_DISPOSITIVO = '{device}' AND ID_PARAMETRO = 7");
			await Post("EchoParametriSetup", Echo(device, "001", "7=71"));
			Assert.Equal(new[] { "7:71:71", "8:80:" }, Parameters(device));
		}

		// W15 SetParametriSetup: the values requested through the gateway are stored beside the echoed ones, also for a
		// parameter the device has not echoed yet.
		[Fact]
		public async Task W15_SetParametriSetupStoresRequestedValues()
		{
			string device = NewDevice();
			await Post("EchoParametriSetup", Echo(device, "001", "7=70"));
			await Post("SetParametriSetup", new NorleVia { DeviceIdCode = device, TimeStamp = 0, SlaveIdDest = "001",
				Params = new List<Param> { new Param { parId = "7", parValue = "75" }, new Param { parId = "9", parValue = "90" } } });

			Assert.Equal(new[] { "7:70:75", "9::90" }, Parameters(device));
			AssertRecent(ws.Query(Db, $"SELECT TS_SETUP FROM RT_PARAMETRI_SETUP WHERE MATRICOLA_DISPOSITIVO = '{device}' AND ID_PARAMETRO = 9").Single()[0]);
		}

		// Values the database refuses (no device: RT_PARAMETRI_SETUP.MATRICOLA_DISPOSITIVO is NOT NULL) answer 500.
		[Fact]
		public async Task SetParametriSetupNotStoredAnswers500()
		{
			await Post("SetParametriSetup", new NorleVia { DeviceIdCode = null, TimeStamp = 0, SlaveIdDest = "001",
				Params = new List<Param> { new Param { parId = "7", parValue = "75" } } }, HttpStatusCode.InternalServerError);
			Assert.Empty(ws.Query(Db, "SELECT 1 FROM RT_PARAMETRI_SETUP WHERE MATRICOLA_DISPOSITIVO IS NULL"));
		}

		// A JSON null instead of the gateway's message is refused with 406 (Not Acceptable) by every ingestion endpoint.
		[Fact]
		public async Task NullMessageIsNotAcceptable()
		{
			foreach (string controller in new[] { "ConfDispositivo", "AckComando", "EchoParametriSetup", "InsComando", "SetParametriSetup" })
			{
				// The raw body "null" goes through the bare client because the fixture's PostAsync
				// serializes an object.
				HttpResponseMessage r = await ws.Client.PostAsync("/api/dalveria/" + controller, new StringContent("null", Encoding.UTF8, "application/json"));
				Assert.True(r.StatusCode == HttpStatusCode.NotAcceptable, controller + ": " + (int)r.StatusCode);
			}
		}
	}
}
