using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalraLio;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyleLin.Tests
{
    [Collection("PacketsRouterMqtt")]
    public class PacketsRouterMqttTests
    {
        static PacketsRouterMqttTests()
        {
            // Needed on .NET so that Encoding.GetEncoding(437) in FastModeFrame resolves.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // "$F" + device number (17) + body length (4) + tick (4, LE) + slave id (1) + [id (1) + value (4, LE)]... + "#"
        private static string FastModeFrame(string deviceNumber, uint tick, byte slaveId, params (byte Id, uint Value)[] variables)
        {
            // Worked sizes: two variables give 4 + 1 + 2×5 = 15 body bytes and length field
            // "0015"; one variable gives 10 and "0010". Code page 437 turns each byte into one
            // char, so the string keeps the byte count.
            byte[] body = BitConverter.GetBytes(tick).Append(slaveId)
                .Concat(variables.SelectMany(v => new[] { v.Id }.Concat(BitConverter.GetBytes(v.Value)))).ToArray();
            return "$F" + deviceNumber + body.Length.ToString("D4") + Encoding.GetEncoding(437).GetString(body) + "#";
        }

        // T9 / G7: fast-mode frames read from USB, among other frames, are published as JSON on uvix/fastmode/<device>
        [Fact]
        public async Task FastModeFramesArePublishedAsJsonPerDevice()
        {
            // Seventeen hex characters from a new Guid, so the topic and the client id differ on
            // every run.
            string deviceNumber = Guid.NewGuid().ToString("N").Substring(0, 17);
            BlockingCollection<string> received = new BlockingCollection<string>();
            using IMqttClient subscriber = new MqttClientFactory().CreateMqttClient();
            subscriber.ApplicationMessageReceivedAsync += e =>
            {
                received.Add(e.ApplicationMessage.ConvertPayloadToString());
                return Task.CompletedTask;
            };
            await subscriber.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).WithClientId("cylelin-test-" + deviceNumber).Build());
            await subscriber.SubscribeAsync("uvix/fastmode/" + deviceNumber);

            PacketsRouterMqtt mqtt = PacketsRouterMqtt.GetInstance();
            mqtt.Start();
            try
            {
                // one USB read: a fast-mode frame, a process variables frame, a second fast-mode frame
                mqtt.ManageFmMessages(FastModeFrame(deviceNumber, 100000, 3, (1, 0x12345678), (2, 0xDEADBEEF))
                    + "$V016800000000000010014|000;1=2.5;2=7#"
                    + FastModeFrame(deviceNumber, 100010, 4, (7, 0x000000FF)));

                Assert.True(received.TryTake(out string first, 10000));
                Assert.True(received.TryTake(out string second, 10000));
                Assert.True(JToken.DeepEquals(JObject.Parse(first), JObject.Parse(
                    "{\"DeviceNumber\":\"" + deviceNumber + "\",\"SystemTick\":100000,\"SlaveID\":3,"
                    + "\"Variables\":[{\"Id\":1,\"Value\":\"12345678\"},{\"Id\":2,\"Value\":\"DEADBEEF\"}]}")), first);
                Assert.True(JToken.DeepEquals(JObject.Parse(second), JObject.Parse(
                    "{\"DeviceNumber\":\"" + deviceNumber + "\",\"SystemTick\":100010,\"SlaveID\":4,"
                    + "\"Variables\":[{\"Id\":7,\"Value\":\"000000FF\"}]}")), second);
                // A third message within 300 ms would mean the $V frame was published too.
                Assert.False(received.TryTake(out string _, 300));
            }
            finally
            {
                // Called in finally so the singleton is left stopped for the next test in the
                // collection.
                mqtt.Stop();
            }
        }

        // T7: the settings window's test publish
        [Fact]
        public async Task TestPublishSucceedsOnTheBrokerAndFailsWithoutOne()
        {
            Assert.True(await PacketsRouterMqtt.GetInstance().TestPublish("127.0.0.1", 1883));
            Assert.False(await PacketsRouterMqtt.GetInstance().TestPublish("127.0.0.1", 24111));
        }
    }
}
