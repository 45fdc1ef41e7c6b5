/*
 * Tests the configuration-compatibility endpoints through the shared in-process host. The first
 * instance's constructor starts one static setup task, and every test awaits it before posting, so
 * the two devices are written once and read by all tests. Post deserializes each answer into the
 * endpoint's response type. Packets flattens the returned parameter packets into one string, so
 * whole results can be compared with a single assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DALVERIA.Talrilix;
using Newtonsoft.Json;
using WebService.Models.WebClient.GetConfigurazioneByDisp;
using WebService.Models.WebClient.CheckCompatibilitaConfigurazione;
using WebService.Models.WebClient.ConfigurazioneManage;
using WebService.Models.WebClient.GetParametriDaInviareSlavesCompatibili;
using WebService.Models.WebClient.GetSlavesCompatibili;
using Xunit;
using static WebService.Utilities.UtilsConfigurations;

namespace WebService.Tests
{
	// W12 (UtilsConfigurations) through the in-process host: two devices written as the gateway writes them
	// (ConfDispositivo, EchoParametriSetup), plus SLAVES_INFO (subtype, firmware) and RT_VARIABILI rows written directly.
	//   A: RegP (sub 1, fw P2) with variables 1 (numeric) and 3 (string); slaves 1 Mon(1,"1.4"), 2 Mon(1,"1.4"), 3 Bis(0,"2.0"), 4 Mon(0,"1.4")
	//   B: RegP (sub 1, fw P2) with variable 3 as A;           slaves 1 Mon(1,"1.4"), 2 Bis(0,"2.0"), 3 Bis(0,"2.1")
	[Collection(WebServiceCollection.Name)]
	public class ConfigurazioniCompatibilitaTests
	{
		/// <summary>
		/// Static fields, so every test instance sees the same two devices; the appended ticks give
		/// each run fresh ids, and the differing prefixes keep A and B apart even when the ticks
		/// match.
		/// </summary>
		private static readonly string DevA = "W12A" + DateTime.UtcNow.Ticks;
		private static readonly string DevB = "W12B" + DateTime.UtcNow.Ticks;
		/// <summary>
		/// xUnit builds a new instance per test, so ??= starts WriteDevices only in the first
		/// constructor, and later instances reuse that same task.
		/// </summary>
		private static Task setUp;

		private readonly WebServiceFixture ws;

		public ConfigurazioniCompatibilitaTests(WebServiceFixture ws)
		{
			this.ws = ws;
			setUp ??= WriteDevices();
		}

		/// <summary>
		/// Order matters: ConfDispositivo creates the devices and their slaves before the echoes
		/// attach received setup values, and then the direct inserts add subtype, firmware and
		/// variables.
		/// </summary>
		private async Task WriteDevices()
		{
			int ts = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			await Ok(ws.PostAsync("/api/dalveria/ConfDispositivo", new DalleDexConfig { DeviceIdCode = DevA, DeviceType = "RegP", NumOfSlaves = 4, TimeStamp = ts, SlavesType = new List<string> { "Mon", "Mon", "Bis", "Mon" } }));
			await Ok(ws.PostAsync("/api/dalveria/ConfDispositivo", new DalleDexConfig { DeviceIdCode = DevB, DeviceType = "RegP", NumOfSlaves = 3, TimeStamp = ts, SlavesType = new List<string> { "Mon", "Bis", "Bis" } }));
			// Slave id "000" carries the device's own parameters; the first test reads 1=60 back
			// as the device's parametri and expects a packet for part 0.
			await Ok(ws.PostAsync("/api/dalveria/EchoParametriSetup", new DalleDexParAck { DeviceIdCode = DevA, TimeStamp = ts, SlavePars = new[] {
				Pars("000", "1=60"), Pars("001", "1=0", "2=350", "3=1200"), Pars("002", "1=1", "2=200") } }));
			await Ok(ws.PostAsync("/api/dalveria/EchoParametriSetup", new DalleDexParAck { DeviceIdCode = DevB, TimeStamp = ts, SlavePars = new[] { Pars("001", "2=999") } }));
			// Slave 0 rows hold the device's subtype and firmware (1, P2). B's slave 2 (Bis)
			// against A's Mon gives DIFFERENT_TYPE, B's slave 3 (2.1) against A's 2.0 gives
			// DIFFERENT_FIRMWARE, and A's slave 4 has no match in B.
			ws.Execute(WebServiceFixture.StatoImpiantoDb, "INSERT INTO SLAVES_INFO (MATRICOLA_DISPOSITIVO, ID_SLAVE, SOTTOTIPO_SLAVE, FIRMWARE) VALUES " +
				$"('{DevA}', 0, 1, 'P2'), ('{DevA}', 1, 1, '1.4'), ('{DevA}', 2, 1, '1.4'), ('{DevA}', 3, 0, '2.0'), ('{DevA}', 4, 0, '1.4'), " +
				$"('{DevB}', 0, 1, 'P2'), ('{DevB}', 1, 1, '1.4'), ('{DevB}', 2, 0, '2.0'), ('{DevB}', 3, 0, '2.1')");
			// Variable 1 differs between A (512) and B (498), yet B stays compatible, because only
			// the string variable 3 is carried in the configuration read from A.
			ws.Execute(WebServiceFixture.StatoImpiantoDb, "INSERT INTO RT_VARIABILI (MATRICOLA_DISPOSITIVO, ID_SLAVE, ID_VARIABILE, VALORE_VARIABILE) VALUES " +
				$"('{DevA}', 0, 1, '512'), ('{DevA}', 0, 3, 'FW-P 2.1'), ('{DevB}', 0, 1, '498'), ('{DevB}', 0, 3, 'FW-P 2.1')");
		}

		/// <summary>
		/// Turns "2=350" into a Param with parId "2" and parValue "350".
		/// </summary>
		private static SlaveParameters Pars(string slaveId, params string[] idValues)
		{
			return new SlaveParameters { slaveId = slaveId, parameters = idValues.Select(p => new Param { parId = p.Split('=')[0], parValue = p.Split('=')[1] }).ToArray() };
		}

		/// <summary>
		/// If any step fails here, the shared setup task is faulted, and every later test that
		/// awaits it fails with the same exception.
		/// </summary>
		private static async Task Ok(Task<HttpResponseMessage> post)
		{
			Assert.Equal(HttpStatusCode.OK, (await post).StatusCode);
		}

		/// <summary>
		/// Awaits the setup first so the devices exist, then requires 200 before parsing the body
		/// with Newtonsoft.
		/// </summary>
		private async Task<T> Post<T>(string controller, object body)
		{
			await setUp;
			HttpResponseMessage r = await ws.PostAsync("/api/web/" + controller, body);
			Assert.Equal(HttpStatusCode.OK, r.StatusCode);
			return JsonConvert.DeserializeObject<T>(await r.Content.ReadAsStringAsync());
		}

		/// <summary>
		/// Example output: "W12A.../1:1=0,2=350,3=1200 W12A.../2:1=1,2=200", one device/slave group
		/// per packet, joined by spaces.
		/// </summary>
		private static string Packets(List<NorleVia> packets)
		{
			return string.Join(" ", packets.Select(p => p.DeviceIdCode + "/" + p.SlaveIdDest + ":" + string.Join(",", p.Params.Select(x => x.parId + "=" + x.parValue))));
		}

		// The configuration read from A (the received setup values, the string variables only) is compatible with A
		// itself, and every part with parameters gets its packet.
		[Fact]
		public async Task W12_ConfigurationReadFromDeviceIsCompatibleWithSameDevice()
		{
			Configurazione conf = (await Post<GetConfigurazioneByDispResp>("GetConfigurazioneByDisp", new { matricola_dispositivo = DevA })).configurazione;
			Compatibilita disp = conf.dispositivo.compatibilita;
			Assert.Equal(("RegP", 1, "P2"), (disp.tipo, disp.sottotipo, disp.firmware));
			Assert.Equal("3=FW-P 2.1", string.Join(",", disp.variabili.Select(v => v.id + "=" + v.valore)));
			Assert.Equal("1=60", string.Join(",", conf.dispositivo.parametri.Select(p => p.id + "=" + p.valore)));
			// Fields are slave, type, subtype, firmware and parameter count; the counts 3 and 2
			// come from echoes 001 and 002, and slaves 3 and 4 had none echoed.
			Assert.Equal("1:Mon:1:1.4:3 2:Mon:1:1.4:2 3:Bis:0:2.0:0 4:Mon:0:1.4:0",
				string.Join(" ", conf.slaves.Select(s => $"{s.slave_id}:{s.compatibilita.tipo}:{s.compatibilita.sottotipo}:{s.compatibilita.firmware}:{s.parametri.Count}")));

			CheckCompatibilitaConfigurazioneDispResp check = await Post<CheckCompatibilitaConfigurazioneDispResp>("CheckCompatibilitaConfigurazioneDisp", new { configurazione = conf, matricola_dispositivo = DevA });
			Assert.Equal(COMPATIBILITY_RESULT.COMPATIBLE, check.compatibilita_dispositivo);
			Assert.All(check.compatibilita_slaves, s => Assert.Equal(COMPATIBILITY_RESULT.COMPATIBLE, s.compatibilita_slave));
			// Slaves 3 and 4 get no packet because they have no parameters to send.
			Assert.Equal($"{DevA}/0:1=60 {DevA}/1:1=0,2=350,3=1200 {DevA}/2:1=1,2=200", Packets(check.parametri_da_inviare));
			// The packets' timestamps are checked against the test's clock, within 60 seconds
			// before it.
			Assert.All(check.parametri_da_inviare, p => Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - p.TimeStamp, 0, 60));
		}

		// The same configuration against B: each slave answered for itself (type, firmware, absent), packets only for
		// the compatible parts and with the configuration's values, not B's.
		[Fact]
		public async Task W12_ConfigurationCheckedAgainstOtherDeviceAnswersPerSlave()
		{
			Configurazione conf = (await Post<GetConfigurazioneByDispResp>("GetConfigurazioneByDisp", new { matricola_dispositivo = DevA })).configurazione;
			CheckCompatibilitaConfigurazioneDispResp check = await Post<CheckCompatibilitaConfigurazioneDispResp>("CheckCompatibilitaConfigurazioneDisp", new { configurazione = conf, matricola_dispositivo = DevB });

			Assert.Equal(COMPATIBILITY_RESULT.COMPATIBLE, check.compatibilita_dispositivo);
			Assert.Equal(new[] { (1, COMPATIBILITY_RESULT.COMPATIBLE), (2, COMPATIBILITY_RESULT.DIFFERENT_TYPE), (3, COMPATIBILITY_RESULT.DIFFERENT_FIRMWARE), (4, COMPATIBILITY_RESULT.SLAVE_NOT_FOUND) },
				check.compatibilita_slaves.Select(s => (s.slave_id, s.compatibilita_slave)).ToArray());
			// B's own echoed 2=999 for slave 1 does not appear; slave 2 is left out as a different
			// type.
			Assert.Equal($"{DevB}/0:1=60 {DevB}/1:1=0,2=350,3=1200", Packets(check.parametri_da_inviare));

			// a device whose compatibility variable differs is not compatible, its slaves still are
			conf.dispositivo.compatibilita.variabili[0].valore = "FW-P 2.2";
			// B still reports FW-P 2.1, so the edited value fails the variable check; the device's
			// part 0 packet is dropped while slave 1's remains.
			check = await Post<CheckCompatibilitaConfigurazioneDispResp>("CheckCompatibilitaConfigurazioneDisp", new { configurazione = conf, matricola_dispositivo = DevB });
			Assert.Equal(COMPATIBILITY_RESULT.DIFFERENT_VARIABLES, check.compatibilita_dispositivo);
			Assert.Equal($"{DevB}/1:1=0,2=350,3=1200", Packets(check.parametri_da_inviare));
		}

		// Slave 1 of A: the other slaves of same type, subtype and firmware (2; not 3 Bis, not 4 subtype 0), and the
		// packets that copy slave 1's received setup values onto them.
		[Fact]
		public async Task W12_CompatibleSlavesAndTheirParameterPackets()
		{
			GetSlavesCompatibiliResp slaves = await Post<GetSlavesCompatibiliResp>("GetSlavesCompatibili", new { matricola_dispositivo = DevA, slave_id = 1 });
			// Slave 2 is the only candidate matching Mon, subtype 1 and firmware 1.4.
			Assert.Equal("2:Mon:1:1.4", string.Join(" ", slaves.slaves_compatibili.Select(s => $"{s.id_slave}:{s.tipo_slave}:{s.sottotipo_slave}:{s.firmware}")));

			GetParametriDaInviareSlavesCompatibiliResp pars = await Post<GetParametriDaInviareSlavesCompatibiliResp>("GetParametriDaInviareSlavesCompatibili", new { matricola_dispositivo = DevA, slave_id = 1 });
			// The target slave itself is not listed among its compatible slaves.
			Assert.Equal(new[] { 2 }, pars.informazioni_slaves.Select(s => s.id_slave).ToArray());
			Assert.Equal($"{DevA}/2:1=0,2=350,3=1200", Packets(pars.parametri_da_inviare));
		}

		// Unknown device (or unknown slave): every endpoint answers 500.
		[Fact]
		public async Task W12_UnknownDeviceOrSlaveIs500()
		{
			// Awaited directly because this test calls ws.PostAsync rather than Post; the last
			// case needs DevA to exist.
			await setUp;
			// A minimal configuration with a type and no slaves, so that the device id is the only
			// thing these requests vary.
			Configurazione conf = new Configurazione { dispositivo = new ConfigDispositivo { compatibilita = new Compatibilita { tipo = "RegP" } }, slaves = new List<ConfigSlave>() };
			Assert.Equal(HttpStatusCode.InternalServerError, (await ws.PostAsync("/api/web/GetConfigurazioneByDisp", new { matricola_dispositivo = "W12-NONE" })).StatusCode);
			Assert.Equal(HttpStatusCode.InternalServerError, (await ws.PostAsync("/api/web/CheckCompatibilitaConfigurazioneDisp", new { configurazione = conf, matricola_dispositivo = "W12-NONE" })).StatusCode);
			Assert.Equal(HttpStatusCode.InternalServerError, (await ws.PostAsync("/api/web/GetSlavesCompatibili", new { matricola_dispositivo = "W12-NONE", slave_id = 1 })).StatusCode);
			Assert.Equal(HttpStatusCode.InternalServerError, (await ws.PostAsync("/api/web/GetParametriDaInviareSlavesCompatibili", new { matricola_dispositivo = "W12-NONE", slave_id = 1 })).StatusCode);
			// The device exists here but slave 9 does not, and the answer is still 500.
			Assert.Equal(HttpStatusCode.InternalServerError, (await ws.PostAsync("/api/web/GetParametriDaInviareSlavesCompatibili", new { matricola_dispositivo = DevA, slave_id = 9 })).StatusCode);
		}
	}
}
