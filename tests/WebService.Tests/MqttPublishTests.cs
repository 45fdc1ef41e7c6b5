using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DALVERIA.Talrilix;
using Microsoft.Data.Sqlite;
using MQTTnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebService.Tests
{
	// W19, W20: the built program, copied with its own Config/config.xml (MqttOn, a MqttTopicPrefix and MqttClientId unique
	// to the run) on 127.0.0.1:1510x, publishes through CamMESBrokerClient to the broker on 127.0.0.1:1883. A device is
	// configured by the gateway's ConfDispositivo, then placed on a new machine and named (it and its slave) through the
	// web client's endpoints; a VariabiliProcesso packet is posted and an MQTTnet subscriber reads what the task published.
	public class MqttPublishTests : IDisposable
	{
		private const long PacketTimeStamp = 1765000000;

		/// <summary>
		/// Each test gets its own copy of the program, its config, database and logs.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory("WebService.Mqtt.").FullName;
		/// <summary>
		/// A prefix unique to the test instance, so the "#" subscription reads no messages from
		/// other runs on the same broker.
		/// </summary>
		private readonly string topicPrefix = "webservice_mqtt_tests/" + Guid.NewGuid().ToString("N") + "/";
		/// <summary>
		/// The MQTTnet handler adds messages while Read takes them with a timeout.
		/// </summary>
		private readonly BlockingCollection<(string Topic, JObject Json)> received = new BlockingCollection<(string, JObject)>();
		private readonly IMqttClient subscriber = new MqttClientFactory().CreateMqttClient();
		private Process service;
		private HttpClient client;

		// Starts the service with that MqttOn, subscribes under its topic prefix, sets the device up and posts the packet:
		// RegP device (slave 0) variables 1 (MQTT-flagged in the seed) and 2 (not flagged), Mon slave 1 variables 3 (not
		// flagged) and 1 (flagged), so the last message published in either mode is the last variable of the packet.
		private async Task PostPacket(int mqttOn, int port, string device)
		{
			ServiceHostTests.CopyBuiltProgram(dir);
			Dictionary<string, string> config = WebServiceFixture.ConfigValues(port);
			config["MqttOn"] = mqttOn.ToString();
			config["MqttTopicPrefix"] = topicPrefix;
			config["MqttClientId"] = "WebServiceMqttTests_" + Guid.NewGuid().ToString("N");
			config["DalveriaLogPath"] = dir;
			WebServiceFixture.PrepareWorkDir(dir, config);
			service = Process.Start(new ProcessStartInfo(Path.Combine(dir, "WebService")) { RedirectStandardOutput = true, RedirectStandardError = true });
			// Drains the child's output so it never blocks on a full pipe.
			_ = service.StandardOutput.ReadToEndAsync();
			_ = service.StandardError.ReadToEndAsync();
			client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port), Timeout = TimeSpan.FromSeconds(10) };
			Assert.True(WebServiceFixture.WaitUntilAnswering(client, TimeSpan.FromSeconds(30)), "the service did not answer");

			subscriber.ApplicationMessageReceivedAsync += e =>
			{
				received.Add((e.ApplicationMessage.Topic, JObject.Parse(e.ApplicationMessage.ConvertPayloadToString())));
				return Task.CompletedTask;
			};
			// Subscribes before the packet is posted, so no message published for it is missed.
			await subscriber.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).Build());
			await subscriber.SubscribeAsync(topicPrefix + "#");

			await Post("/api/dalveria/ConfDispositivo", new DalleDexConfig { DeviceIdCode = device, TimeStamp = (int)PacketTimeStamp, DeviceType = "RegP", SlavesType = new List<string> { "Mon" }, NumOfSlaves = 1 });
			// A null id creates a new machine. Its name "Pressa 7" becomes the topic suffix, and
			// the returned id links the device to it.
			JObject macchina = JObject.Parse(await Post("/api/web/InsUpdtMacchina", new { id = (long?)null, descrizione = "Pressa 7", id_impianto = 0L, flag_dismesso = 0 }));
			await Post("/api/web/UpdateDispositivo", new { matricola_dispositivo = device, nome = "Regolatore A", id_macchina = (long)macchina["id"], flag_disabilitato = 0, flag_dismesso = 0 });
			await Post("/api/web/UpdateSlave", new { matricola_dispositivo = device, id_slave = 1, nome = "Valvola 1" });
			await Post("/api/dalveria/VariabiliProcesso", new DalleDexProcVar
			{
				DeviceIdCode = device, TimeStamp = (int)PacketTimeStamp, NumOfSlaves = 1, SlaveVars = new[]
				{
					new SlaveVariables { slaveId = "0", variables = new[] { new Variable { varId = "1", varValue = "550" }, new Variable { varId = "2", varValue = "321" } } },
					new SlaveVariables { slaveId = "1", variables = new[] { new Variable { varId = "3", varValue = "1" }, new Variable { varId = "1", varValue = "480" } } }
				}
			});
		}

		private async Task<string> Post(string path, object body)
		{
			using (HttpResponseMessage r = await client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")))
			{
				Assert.Equal(HttpStatusCode.OK, r.StatusCode);
				return await r.Content.ReadAsStringAsync();
			}
		}

		// The messages of the packet, in order; then nothing more arrives.
		private List<JObject> Read(int count)
		{
			List<JObject> messages = new List<JObject>();
			// Waits up to 10 seconds for each message.
			while (messages.Count < count && received.TryTake(out var m, 10000))
			{
				Assert.Equal(topicPrefix + "Pressa 7", m.Topic);
				messages.Add(m.Json);
			}
			Assert.Equal(count, messages.Count);
			// Once the expected count has arrived, any further message fails the test. With none
			// expected, the wait is longer, since the silence is the whole result.
			Assert.False(received.TryTake(out _, count == 0 ? 1500 : 300), "unexpected message");
			return messages;
		}

		private long Column(string sql)
		{
			// Pooling=False keeps no connection open on the file, so Dispose can delete the
			// folder.
			using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(dir, WebServiceFixture.StatoImpiantoDb) + ";Pooling=False"))
			{
				conn.Open();
				using (SqliteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = sql;
					return (long)cmd.ExecuteScalar();
				}
			}
		}

		// W19: MqttOn 1 publishes one MsgMqttCustomer per MQTT-flagged variable, on prefix + machine name.
		[Fact]
		public async Task W19_CustomerModePublishesFlaggedVariablesOnMachineTopic()
		{
			// A 4-letter prefix plus 13 digits of the tick count makes a 17-character id.
			string device = "MQTC" + DateTime.UtcNow.Ticks.ToString().Substring(0, 13);
			await PostPacket(1, 15101, device);
			// Two messages: device variable 1 and slave 1's variable 1, the flagged ones.
			List<JObject> messages = Read(2);

			DateTime ts = DateTimeOffset.FromUnixTimeSeconds(PacketTimeStamp).LocalDateTime;
			// Slave 0 is the device, so SlvType and SlvName repeat the device's type and name.
			Assert.Equal(new object[] { ts, "Pressa 7", device, "RegP", "Regolatore A", 0L, "RegP", "Regolatore A", 1L, "550" },
				new object[] { (DateTime)messages[0]["TS"], (string)messages[0]["DevGr"], (string)messages[0]["DevSerNum"], (string)messages[0]["DevType"], (string)messages[0]["DevName"],
					(long)messages[0]["SlvId"], (string)messages[0]["SlvType"], (string)messages[0]["SlvName"], (long)messages[0]["VarId"], (string)messages[0]["VarVal"] });
			Assert.Equal(new object[] { 1L, "Mon", "Valvola 1", 1L, "480" },
				new object[] { (long)messages[1]["SlvId"], (string)messages[1]["SlvType"], (string)messages[1]["SlvName"], (long)messages[1]["VarId"], (string)messages[1]["VarVal"] });
		}

		// W20: MqttOn 2 publishes one MsgMqttDigital per variable: the variable's description, a number (or, for a
		// text variable, the text), the machine's name and number, the part (type name) and its number.
		[Fact]
		public async Task W20_DigitalModePublishesEveryVariableOnMachineTopic()
		{
			string device = "MQTD" + DateTime.UtcNow.Ticks.ToString().Substring(0, 13);
			await PostPacket(2, 15102, device);
			// All four variables of the packet, flagged or not.
			List<JObject> messages = Read(4);

			long machineNumber = Column("SELECT M.PROGRESSIVO FROM MACCHINE M JOIN DISPOSITIVI D ON D.ID_MACCHINA = M.ID WHERE D.MATRICOLA_DISPOSITIVO = '" + device + "'");
			long deviceNumber = Column("SELECT PROGRESSIVO FROM DISPOSITIVI WHERE MATRICOLA_DISPOSITIVO = '" + device + "'");
			foreach (JObject m in messages)
			{
				Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(PacketTimeStamp).LocalDateTime, (DateTime)m["TimeStamp"]);
				Assert.Equal(new object[] { "Pressa 7", "Series PR1", machineNumber, 1000L }, new object[] { (string)m["MachineType"], (string)m["MachineModel"], (long)m["MachineNumber"], (long)m["ReadClock"] });
			}
			// The text variable has Value "NaN" and carries its text in TextValue. The numeric
			// ones leave TextValue empty.
			Assert.Equal(new[] { "Series PR1|" + deviceNumber + "|Pressione di alimentazione|550|", "Series PR1|" + deviceNumber + "|Temperatura scheda|321|",
					"Single Pilot|1|Stato valvola|NaN|1", "Single Pilot|1|Pressione di uscita|480|" },
				messages.ConvertAll(m => (string)m["Part"] + "|" + (long)m["PartNumber"] + "|" + (string)m["ValueKind"] + "|" + (string)m["Value"] + "|" + (string)m["TextValue"]));
		}

		// MqttOn 0: no MQTT task; the packet is accepted and nothing is published.
		[Fact]
		public async Task MqttOffPublishesNothing()
		{
			await PostPacket(0, 15103, "MQTO" + DateTime.UtcNow.Ticks.ToString().Substring(0, 13));
			Read(0);
		}

		// MqttOn 0: starting and stopping the MQTT task (as Startup and its shutdown would) find none to run, and say so.
		[Fact]
		public void MqttOffStartAndStopFindNoTask()
		{
			Assert.False(WebService.Tasks.MqttTaskBase.StartMqttTask());
			Assert.False(WebService.Tasks.MqttTaskBase.StopMqttTask());
		}

		public void Dispose()
		{
			if (subscriber.IsConnected)
			{
				// the service publishes with retain: clear the retained message of this run's topic
				subscriber.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topicPrefix + "Pressa 7").WithRetainFlag(true).Build()).GetAwaiter().GetResult();
			}
			subscriber.Dispose();
			client?.Dispose();
			ServiceHostTests.StopAndDelete(service, dir);
		}
	}
}
