/*
 * Hosts one running gateway and a fake web service for the "gateway" test collection: the
 * constructor starts an HttpListener loop that records every request path and body, then starts
 * the EngineThread. Tests reach the gateway through Device, which connects on TcpPort, build
 * frames with Frame, and read back what the gateway posted through Posts and WaitPost. Recorded
 * posts are never removed, so tests tell theirs apart by the unique device id that NewDeviceId
 * produces.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DALVERIA.Engine;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gateway.Tests {
	/// <summary>
	/// Starts the gateway as LinuxHost does (EngineThread -> Engine -> TalrilixProcessor) with the test copy of
	/// ./Config/talrilix.config, and a local HTTP listener standing in for the web service on 127.0.0.1:23080.
	/// </summary>
	public sealed class GatewayFixture : IDisposable {
		public const int TcpPort = 21555;
		public const string HttpBase = "http://127.0.0.1:22345";

		private readonly HttpListener _webService = new HttpListener();
		private readonly ConcurrentQueue<(string Path, string Body)> _posts = new ConcurrentQueue<(string, string)>();
		private readonly EngineThread _engine;

		public GatewayFixture() {
			// Relative paths such as Config/talrilix.config and Counter/CmdCounter.txt then
			// resolve against the test output folder.
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);

			_webService.Prefixes.Add("http://127.0.0.1:23080/");
			_webService.Start();
			Task.Run(async () => {
				while (_webService.IsListening) {
					HttpListenerContext ctx;
					// GetContextAsync throws once Dispose closes the listener, and that ends this
					// loop.
					try { ctx = await _webService.GetContextAsync(); } catch { break; }
					using (var reader = new StreamReader(ctx.Request.InputStream))
						_posts.Enqueue((ctx.Request.Url.AbsolutePath, reader.ReadToEnd()));
					// Every request gets an empty default response, whatever its path.
					ctx.Response.Close();
				}
			});

			_engine = new EngineThread(new Version(1, 2, 3, 4));
			_engine.Start();
		}

		/// <summary>
		/// Returns "GWT" plus 14 upper-case hex digits of a new GUID: 17 characters, different on
		/// each call.
		/// </summary>
		public static string NewDeviceId() => "GWT" + Guid.NewGuid().ToString("N").Substring(0, 14).ToUpperInvariant();

		public static string Frame(char type, string deviceId, string body, string timestamp = "") =>
			"$" + type + deviceId + body.Length.ToString("0000") + timestamp + body + "#";

		/// <summary>Waits for the web-service POST to /api/dalveria/{controller} naming the device.</summary>
		public JObject WaitPost(string controller, string deviceId, int timeoutMs = 15000) {
			DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			while (DateTime.UtcNow < end) {
				// A post matches by path and by the device id appearing anywhere in its body; the
				// check repeats every 50 ms until the deadline.
				var hit = Posts(controller, deviceId).FirstOrDefault();
				if (hit != null)
					return hit;
				Thread.Sleep(50);
			}
			throw new TimeoutException("no POST to " + controller + " for " + deviceId);
		}

		public JObject[] Posts(string controller, string deviceId) =>
			_posts.Where(p => p.Path == "/api/dalveria/" + controller && p.Body.Contains(deviceId)).Select(p => JObject.Parse(p.Body)).ToArray();

		public void Dispose() {
			_engine.Stop();
			_webService.Close();
		}
	}

	/// <summary>A TCP client playing the device.</summary>
	public sealed class Device : IDisposable {
		private readonly TcpClient _client;
		public string Id { get; } = GatewayFixture.NewDeviceId();

		public Device() {
			_client = new TcpClient();
			DateTime end = DateTime.UtcNow.AddSeconds(10);
			// Retries for up to 10 s while the gateway may still be starting its listener; after
			// the deadline the filter lets the SocketException through.
			while (true) {
				try { _client.Connect(IPAddress.Loopback, GatewayFixture.TcpPort); break; }
				catch (SocketException) when (DateTime.UtcNow < end) { Thread.Sleep(100); }
			}
		}

		public void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

		public void Send(byte[] data) => _client.GetStream().Write(data, 0, data.Length);

		/// <summary>Reads what the gateway writes to the device up to the frame tail '#'.</summary>
		public string ReadFrame(int timeoutMs = 15000) {
			// A read that exceeds this timeout throws instead of blocking the test.
			_client.ReceiveTimeout = timeoutMs;
			var sb = new StringBuilder();
			int b;
			// Reads one byte at a time so that nothing after the first '#' is consumed; if the
			// stream closes, the loop ends and returns whatever was read.
			while ((b = _client.GetStream().ReadByte()) >= 0) {
				sb.Append((char)b);
				if (b == '#')
					break;
			}
			return sb.ToString();
		}

		public void Dispose() => _client.Dispose();
	}

	/// <summary>
	/// Shares one GatewayFixture instance among all classes marked [Collection("gateway")], which
	/// xUnit also runs one after another rather than in parallel.
	/// </summary>
	[CollectionDefinition("gateway")]
	public class GatewayCollection : ICollectionFixture<GatewayFixture> { }
}
