/*
 * Drives the gateway end to end from the device side: each test opens a Device, writes DalleDex
 * frames built by GatewayFixture.Frame, and waits for the JSON POST that the fixture's listener
 * recorded under /api/dalveria/{controller}. Every test uses a fresh device id, so the filters in
 * WaitPost and Posts see only that test's posts even though the recorded list is shared across the
 * collection. The last theory skips the network and calls each frame parser directly, expecting it
 * to refuse a malformed body.
 */
using System.Linq;
using DALVERIA.Talrilix;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gateway.Tests {
	/// <summary>Jobs G2-G6: a device sends DalleDex frames over TCP, the gateway POSTs them as JSON to the web service.</summary>
	[Collection("gateway")]
	public class DeviceFrameTests {
		private readonly GatewayFixture _gw;

		/// <summary>
		/// xUnit passes in the single GatewayFixture shared by the "gateway" collection, so the
		/// engine and the listener are started once for all of these tests.
		/// </summary>
		public DeviceFrameTests(GatewayFixture gw) { _gw = gw; }

		[Fact]
		public void G2_ConfigurationFrameIsPostedToConfDispositivo() {
			using var dev = new Device();
			// The body "|0001002001002" is 14 characters long, so the frame carries length 0014;
			// the asserts below read it as device type 0001, two slaves, and slave types 001 and
			// 002.
			dev.Send(GatewayFixture.Frame('C', dev.Id, "|0001002001002"));
			JObject json = _gw.WaitPost("ConfDispositivo", dev.Id);
			Assert.Equal("0001", (string)json["DeviceType"]);
			Assert.Equal(2, (int)json["NumOfSlaves"]);
			Assert.Equal(new[] { "001", "002" }, json["SlavesType"].Values<string>().ToArray());
		}

		[Fact]
		public void G3_OperatingStatusFrameIsPostedToStatoOperativo() {
			using var dev = new Device();
			// After the diagnostic byte 0A, the slave block "|0011200FF" is expected to be read as
			// id 001, macro status 1, status 2 and alarms 00FF.
			dev.Send(GatewayFixture.Frame('O', dev.Id, "|0A|0011200FF|0020100"));
			JObject json = _gw.WaitPost("StatoOperativo", dev.Id);
			Assert.Equal("0A", (string)json["DiagnosticByte"]);
			JToken slave = json["SlavesStatus"][0];
			Assert.Equal("001", (string)slave["slaveId"]);
			Assert.Equal(1, (int)slave["slaveOpMacroStatus"]);
			Assert.Equal("2", (string)slave["slaveOpStatus"]);
			Assert.Equal("00FF", (string)slave["slaveAlarms"]);
			Assert.Equal("002", (string)json["SlavesStatus"][1]["slaveId"]);
		}

		[Fact]
		public void G4_ProcessVariableFramesWithAndWithoutTimestampInOneReadAreBothPosted() {
			using var dev = new Device();
			// Both frames go out in a single write, so the gateway has to split them from the same
			// read; only the second frame carries the timestamp, placed between the length and the
			// body.
			dev.Send(GatewayFixture.Frame('V', dev.Id, "|001;1=12.5;2=ON|002;1=3")
				+ GatewayFixture.Frame('V', dev.Id, "|001;1=13.5", "1733840000"));
			_gw.WaitPost("VariabiliProcesso", dev.Id);
			JObject[] posts = null;
			// WaitPost returns on the first post, so this polls up to 100 times at 50 ms intervals
			// for the second post before counting.
			for (int i = 0; i < 100 && (posts = _gw.Posts("VariabiliProcesso", dev.Id)).Length < 2; i++)
				System.Threading.Thread.Sleep(50);
			Assert.Equal(2, posts.Length);

			// A frame without a timestamp is expected to post TimeStamp 0, which is how the two
			// posts are told apart.
			JObject plain = posts.Single(p => (int)p["TimeStamp"] == 0);
			Assert.Equal("002", (string)plain["SlaveVars"][1]["slaveId"]);
			Assert.Equal("ON", (string)plain["SlaveVars"][0]["variables"][1]["varValue"]);

			JObject stamped = posts.Single(p => (int)p["TimeStamp"] == 1733840000);
			Assert.Equal("001", (string)stamped["SlaveVars"][0]["slaveId"]);
			Assert.Equal("13.5", (string)stamped["SlaveVars"][0]["variables"][0]["varValue"]);
		}

		[Fact]
		public void G5_CommandAckFrameIsPostedToAckComando() {
			using var dev = new Device();
			dev.Send(GatewayFixture.Frame('A', dev.Id, "|001;12;34;1"));
			JObject json = _gw.WaitPost("AckComando", dev.Id);
			Assert.Equal("001", (string)json["SlaveIdDest"]);
			Assert.Equal("12", (string)json["CmdId"]);
			Assert.Equal("34", (string)json["CmdNum"]);
			Assert.Equal("1", (string)json["CmdResult"]);
		}

		[Fact]
		public void G6_ParameterEchoFrameWithTimestampIsPostedToEchoParametriSetup() {
			using var dev = new Device();
			dev.Send(GatewayFixture.Frame('E', dev.Id, "|001;10=5;11=7", "1733840000"));
			JObject json = _gw.WaitPost("EchoParametriSetup", dev.Id);
			Assert.Equal(1733840000, (int)json["TimeStamp"]);
			JToken pars = json["SlavePars"][0]["parameters"];
			Assert.Equal("10", (string)pars[0]["parId"]);
			Assert.Equal("7", (string)pars[1]["parValue"]);
		}

		[Fact]
		public void MalformedFrameIsNotPostedAndTheConnectionStaysUsable() {
			using var dev = new Device();
			// refused by the parser (logged), then a bare "$" the processor skips
			dev.Send(GatewayFixture.Frame('V', dev.Id, "|001;1") + "$#");
			// Gives the gateway time to handle the bad input before the valid frame follows on the
			// same connection.
			System.Threading.Thread.Sleep(300);
			dev.Send(GatewayFixture.Frame('A', dev.Id, "|001;12;34;1"));
			// The ack being posted shows that the connection survived; the empty VariabiliProcesso
			// list below shows that the short V frame produced nothing.
			_gw.WaitPost("AckComando", dev.Id);
			Assert.Empty(_gw.Posts("VariabiliProcesso", dev.Id));
		}

		[Theory]
		[InlineData('C', "|01")]
		[InlineData('O', "|ZZ")]
		[InlineData('V', "|001;1")]
		[InlineData('A', "|001;12;34;X")]
		[InlineData('E', "|001")]
		public void ParsersRefuseMalformedBodies(char type, string body) {
			// Drops the tail and the leading "$" plus type character, leaving device id, length
			// and body, which is the form the parsers take; for 'C' and "|01" the message ends
			// with "0003|01".
			string msg = GatewayFixture.Frame(type, GatewayFixture.NewDeviceId(), body).TrimEnd('#').Substring(2);
			var config = new DalleDexConfig(); var opStatus = new DalleDexOpStatus(); var procVar = new DalleDexProcVar();
			var cmdAck = new DalleDexCmdAck(); var parAck = new DalleDexParAck();
			// The default branch covers 'E', the only other value in the InlineData.
			bool ok = type switch {
				'C' => new DalleDexParserConfig(msg).ProcessMsg(ref config),
				'O' => new DalleDexParserOpStatus(msg).ProcessMsg(ref opStatus),
				'V' => new DalleDexParserProcVar(msg).ProcessMsg(ref procVar),
				'A' => new DalleDexParserCmdAck(msg).ProcessMsg(ref cmdAck),
				_ => new DalleDexParserParAck(msg).ProcessMsg(ref parAck),
			};
			Assert.False(ok);
		}
	}
}
