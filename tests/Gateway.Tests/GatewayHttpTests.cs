/*
 * Exercises the gateway's other directions: fast-mode frames republished over MQTT, and commands
 * and parameters arriving as JSON on the gateway's HTTP endpoint under HttpBase, which must be
 * written to the device's TCP connection and reported to the web service. Command and
 * ConnectedDevice supply the common setup: a command body with fixed user, slave and command id,
 * and a device that has announced itself with a configuration frame. The remaining tests cover
 * refusals, the version and CORS replies, and the HTTP channel's behaviour when its handler
 * throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DALVERIA.Engine.Communication;
using DALVERIA.Talrilix;
using MQTTnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gateway.Tests {
	/// <summary>Jobs G7-G10: fast mode to MQTT, HTTP commands and parameters to the device, version and CORS.</summary>
	[Collection("gateway")]
	public class GatewayHttpTests {
		/// <summary>
		/// One client serves all tests, and the 15 s timeout bounds each request.
		/// </summary>
		private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
		private readonly GatewayFixture _gw;

		public GatewayHttpTests(GatewayFixture gw) { _gw = gw; }

		private static async Task<HttpResponseMessage> Post(string endPoint, object body) =>
			await Http.PostAsync(GatewayFixture.HttpBase + endPoint, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

		/// <summary>
		/// SlaveIdDest "1" and CmdId "12" come back in the device frames as "001" and "12".
		/// </summary>
		private static object Command(string deviceId, string cmdNum, params string[] cmdParams) =>
			new { UserIdCode = "u1", DeviceIdCode = deviceId, TimeStamp = 0, SlaveIdDest = "1", CmdId = "12", CmdNum = cmdNum, CmdParams = cmdParams };

		/// <summary>A device that has sent its configuration frame, so the gateway knows its connection.</summary>
		private Device ConnectedDevice() {
			var dev = new Device();
			dev.Send(GatewayFixture.Frame('C', dev.Id, "|0001001001"));
			_gw.WaitPost("ConfDispositivo", dev.Id);
			return dev;
		}

		[Fact]
		public async Task G7_FastModeFrameIsPublishedOnTheBrokerAndNamesTheDevice() {
			using var dev = new Device();
			var factory = new MqttClientFactory();
			using IMqttClient subscriber = factory.CreateMqttClient();
			// Continuations run off the MQTT client's thread, so the awaiting test does not run
			// inside the message handler.
			var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			subscriber.ApplicationMessageReceivedAsync += e => {
				received.TrySetResult(e.ApplicationMessage.ConvertPayloadToString());
				return Task.CompletedTask;
			};
			await subscriber.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).WithClientId("gwtest-" + dev.Id).Build());
			// The subscription is made before anything is sent, so the publication cannot be
			// missed.
			await subscriber.SubscribeAsync(factory.CreateSubscribeOptionsBuilder().WithTopicFilter("uvix/fastmode/" + dev.Id).Build());

			// tick 0x01020304 (little endian), slave 5, variable 7 = 42, then the tail
			byte[] body = { 0x04, 0x03, 0x02, 0x01, 0x05, 0x07, 0x2A, 0x00, 0x00, 0x00, (byte)'#' };
			// The header is ASCII but the body is raw bytes, so the two are joined as byte arrays;
			// length 0010 counts the ten bytes before '#', and the value bytes 2A 00 00 00 are
			// expected back as the hex string 0000002A.
			dev.Send(Encoding.ASCII.GetBytes("$F" + dev.Id + "0010").Concat(body).ToArray());

			string published = await received.Task.WaitAsync(TimeSpan.FromSeconds(15));
			JObject fm = JObject.Parse(published);
			Assert.Equal(dev.Id, (string)fm["DeviceNumber"]);
			Assert.Equal(0x01020304u, (uint)fm["SystemTick"]);
			Assert.Equal(5, (int)fm["SlaveID"]);
			Assert.Equal(7, (int)fm["Variables"][0]["Id"]);
			Assert.Equal("0000002A", (string)fm["Variables"][0]["Value"]);

			// the $F frame named the device: a command now reaches it
			await Post("/dalveria/comandi", Command(dev.Id, "3"));
			// CmdNum "3" is sent as given, whereas in G8 the value "0" is replaced by the counter.
			Assert.Equal(GatewayFixture.Frame('I', dev.Id, "|001;12;3"), dev.ReadFrame());

			// stopped and started again, the publisher sends the next fast-mode frame
			received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			// The message is handed over while the publisher is stopped, and the assert expects it
			// to be published, with the same JSON as before, once Start runs.
			PacketsRouterMqtt.GetInstance().Stop();
			PacketsRouterMqtt.GetInstance().ManageFmMessages("$F" + dev.Id + "0010" + Encoding.ASCII.GetString(body));
			PacketsRouterMqtt.GetInstance().Start();
			Assert.Equal(published, await received.Task.WaitAsync(TimeSpan.FromSeconds(15)));
		}

		[Fact]
		public async Task G8_CommandIsWrittenToTheDeviceWithTheCounterAndPostedToInsComando() {
			using Device dev = ConnectedDevice();
			// Read before the request, since the gateway is expected to advance the file by one.
			int counter = int.Parse(File.ReadAllLines("Counter/CmdCounter.txt")[0]);

			// CmdNum "0" is expected to be replaced by the counter: if the file held 7, the frame
			// reads "|001;12;7;A;B", InsComando gets CmdNum 7, and the file then holds 8.
			HttpResponseMessage response = await Post("/dalveria/comandi", Command(dev.Id, "0", "A", "B"));
			Assert.Equal("OK", await response.Content.ReadAsStringAsync());

			Assert.Equal(GatewayFixture.Frame('I', dev.Id, "|001;12;" + counter + ";A;B"), dev.ReadFrame());
			JObject json = _gw.WaitPost("InsComando", dev.Id);
			Assert.Equal(counter.ToString(), (string)json["CmdNum"]);
			Assert.Equal("B", (string)json["CmdParams"][1]);
			Assert.Equal((counter + 1).ToString(), File.ReadAllLines("Counter/CmdCounter.txt")[0]);
		}

		[Fact]
		public async Task G9_ParametersAreWrittenToTheDeviceAndPostedToSetParametriSetup() {
			using Device dev = ConnectedDevice();
			// SlaveIdDest "1" is written as "001", followed by each parameter as id=value.
			var prm = new { DeviceIdCode = dev.Id, TimeStamp = 0, SlaveIdDest = "1",
				Params = new[] { new { parId = "10", parValue = "5" }, new { parId = "11", parValue = "7" } } };

			HttpResponseMessage response = await Post("/dalveria/parametri", prm);
			Assert.Equal("OK", await response.Content.ReadAsStringAsync());

			Assert.Equal(GatewayFixture.Frame('S', dev.Id, "|001;10=5;11=7"), dev.ReadFrame());
			JObject json = _gw.WaitPost("SetParametriSetup", dev.Id);
			Assert.Equal("11", (string)json["Params"][1]["parId"]);
			Assert.Equal("7", (string)json["Params"][1]["parValue"]);
		}

		[Fact]
		public async Task G9_ParametersSplitIntoTwoFramesArePostedToSetParametriSetupOnce() {
			using Device dev = ConnectedDevice();
			// Twelve parameters with ids 10 to 21, all with value 1.
			var pars = Enumerable.Range(10, 12).Select(k => new { parId = k.ToString(), parValue = "1" }).ToArray();
			await Post("/dalveria/parametri", new { DeviceIdCode = dev.Id, TimeStamp = 0, SlaveIdDest = "1", Params = pars });

			// The first frame takes ids 10 to 19 and the second the remaining 20 and 21, so only
			// the tail of the first frame and the whole second frame are checked.
			Assert.EndsWith("|001;10=1;11=1;12=1;13=1;14=1;15=1;16=1;17=1;18=1;19=1#", dev.ReadFrame());
			Assert.Equal(GatewayFixture.Frame('S', dev.Id, "|001;20=1;21=1"), dev.ReadFrame());
			// The single post still carries all 12 parameters; the 500 ms pause gives any second
			// post time to arrive before asserting there is only one.
			Assert.Equal(12, _gw.WaitPost("SetParametriSetup", dev.Id)["Params"].Count());
			Thread.Sleep(500);
			Assert.Single(_gw.Posts("SetParametriSetup", dev.Id));
		}

		/// <summary>An HTTP channel whose request handler fails.</summary>
		private sealed class FailingHttpCommunication : HttpCommunication {
			public FailingHttpCommunication(int port) : base(port) { }
			/// <summary>
			/// Throws synchronously rather than returning a faulted task.
			/// </summary>
			protected override Task<object> ManageRequest(HttpListenerRequestEventArgs context) => throw new InvalidOperationException("handler failure");
		}

		[Fact]
		public async Task HttpChannelClosesTheResponseWhenTheRequestHandlerThrows() {
			// Uses a port of its own, apart from the gateway's HttpBase port.
			var channel = new FailingHttpCommunication(22346);
			channel.Start();
			try {
				HttpResponseMessage response = null;
				// Retries up to 50 times, 100 ms apart, while the channel's listener comes up;
				// after that the HttpRequestException reaches the test.
				for (int i = 0; response == null; i++)
					try { response = await Http.PostAsync("http://127.0.0.1:22346/dalveria/comandi", new StringContent("")); }
					catch (HttpRequestException) when (i < 50) { await Task.Delay(100); }
				// An empty body means the response was closed, not left open until the client's 15
				// s timeout.
				Assert.Equal("", await response.Content.ReadAsStringAsync());
			} finally {
				// Stopped in finally so the port is released even when an assert fails.
				channel.Stop();
			}
		}

		[Fact]
		public async Task G10_VersionCorsAndUnknownPath() {
			// The reply carries versione_fs, which must equal the assembly version of the loaded
			// TalrilixProcessor.
			HttpResponseMessage version = await Http.PostAsync(GatewayFixture.HttpBase + "/dalveria/versione", new StringContent(""));
			Assert.Equal(HttpStatusCode.OK, version.StatusCode);
			Assert.Equal(typeof(TalrilixProcessor).Assembly.GetName().Version.ToString(),
				(string)JObject.Parse(await version.Content.ReadAsStringAsync())["versione_fs"]);

			// A preflight request: it must get 204 with a wildcard origin, POST and GET as allowed
			// methods, and the requested headers echoed back.
			var options = new HttpRequestMessage(HttpMethod.Options, GatewayFixture.HttpBase + "/dalveria/comandi");
			options.Headers.Add("Access-Control-Request-Headers", "content-type");
			HttpResponseMessage cors = await Http.SendAsync(options);
			Assert.Equal(HttpStatusCode.NoContent, cors.StatusCode);
			Assert.Equal("*", cors.Headers.GetValues("Access-Control-Allow-Origin").Single());
			Assert.Equal("POST, GET", cors.Headers.GetValues("Access-Control-Allow-Methods").Single());
			Assert.Equal("content-type", cors.Headers.GetValues("Access-Control-Allow-Headers").Single());

			// A path the gateway does not handle gets 404.
			HttpResponseMessage unknown = await Http.PostAsync(GatewayFixture.HttpBase + "/dalveria/nessuno", new StringContent(""));
			Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
		}

		[Fact]
		public async Task CommandRefusals_BadLengthDelimiterInFieldAndDeviceNotConnected() {
			using Device dev = ConnectedDevice();
			string absent = GatewayFixture.NewDeviceId();

			// A four-character CmdId is answered with 500.
			HttpResponseMessage tooLong = await Post("/dalveria/comandi", new { UserIdCode = "u1", DeviceIdCode = dev.Id, TimeStamp = 0, SlaveIdDest = "1", CmdId = "1234", CmdNum = "1" });
			Assert.Equal(HttpStatusCode.InternalServerError, tooLong.StatusCode);
			// The outcome of these three requests is seen only through the device: a parameter
			// holding the frame tail '#', a device with no connection, and finally a valid command
			// with CmdNum 4321.
			await Post("/dalveria/comandi", Command(dev.Id, "1", "A#B"));
			await Post("/dalveria/comandi", Command(absent, "1"));
			await Post("/dalveria/comandi", Command(dev.Id, "4321"));

			// the device gets only the last command, and only that one reaches the web service
			Assert.Equal(GatewayFixture.Frame('I', dev.Id, "|001;12;4321"), dev.ReadFrame());
			// ReadFrame returns the first frame written, so matching 4321 there shows that the
			// earlier requests wrote nothing to the device.
			Assert.Equal("4321", (string)_gw.WaitPost("InsComando", dev.Id)["CmdNum"]);
			Assert.Single(_gw.Posts("InsComando", dev.Id));
			// The absent device never connected, so no InsComando post names it.
			Assert.Empty(_gw.Posts("InsComando", absent));
		}
	}
}
