using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebService.Tests
{
	// W2 through the Windows service host stand-in (stubs/DasMulli.Win32.ServiceUtils), as a user runs it: the built
	// program, copied with a config on port 15000 into a folder whose name has spaces, registers itself
	// (--register-service); the stand-in's service manager records it and starts "\"<program>\" --run-as-service",
	// which answers; --unregister-service removes the record and stops it. Own collection: the web collection's host
	// uses the same port (AssemblyInfo.cs).
	public class ServiceHostTests : IDisposable
	{
		private readonly string dir = Directory.CreateTempSubdirectory("WebService Service Host.").FullName;
		private Process service;

		internal static void CopyBuiltProgram(string dir)
		{
			// The test's output folder holds the built WebService program and its dependencies.
			string built = AppContext.BaseDirectory;
			foreach (string file in Directory.GetFiles(built))
			{
				File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
			}
			// Files under "runtimes" keep their relative paths in the copy.
			foreach (string file in Directory.GetFiles(Path.Combine(built, "runtimes"), "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(dir, Path.GetRelativePath(built, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			// Writes the config for port 15000. MqttPublishTests then rewrites it for its own
			// port.
			Dictionary<string, string> config = WebServiceFixture.ConfigValues(WebServiceFixture.Port);
			config["DalveriaLogPath"] = dir;
			WebServiceFixture.PrepareWorkDir(dir, config);
		}

		private int RunProgram(string argument)
		{
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(dir, "WebService"), argument)
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			info.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "xdg");
			using (Process p = Process.Start(info))
			{
				// Drains the child's output so it never blocks on a full pipe.
				p.StandardOutput.ReadToEndAsync();
				p.StandardError.ReadToEndAsync();
				Assert.True(p.WaitForExit(30000), "WebService " + argument + " did not end");
				return p.ExitCode;
			}
		}

		[Fact]
		public void W2_RegisterStartsServiceUnregisterRemovesAndStopsIt()
		{
			CopyBuiltProgram(dir);
			string record = Path.Combine(dir, "xdg", "Win32Services", "TalrilixWebService.service.json");

			Assert.Equal(0, RunProgram("--register-service"));
			JObject registered = JObject.Parse(File.ReadAllText(record));
			Assert.Equal("\"" + Path.Combine(dir, "WebService") + "\" --run-as-service", (string)registered["Definition"]["BinaryPath"]);
			Assert.Equal("Talrilix Web Service", (string)registered["Definition"]["DisplayName"]);
			Assert.True((bool)registered["Definition"]["AutoStart"]);
			// Kept in the field so Dispose kills the service if an assertion below fails.
			service = Process.GetProcessById((int)registered["ProcessId"]);
			using (HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + WebServiceFixture.Port), Timeout = TimeSpan.FromSeconds(5) })
			{
				Assert.True(WebServiceFixture.WaitUntilAnswering(client, TimeSpan.FromSeconds(30)), "the service did not answer");

				Assert.Equal(0, RunProgram("--unregister-service"));
				Assert.False(File.Exists(record));
				Assert.True(service.WaitForExit(15000), "the service did not stop");
				// Once the service has stopped, the connection is refused and PostAsync throws.
				Assert.Throws<HttpRequestException>(() => client.PostAsync("/api/web/GetVersioneWs", null).GetAwaiter().GetResult());
			}
		}

		public void Dispose()
		{
			StopAndDelete(service, dir);
		}

		// Stops a service started from a copy of the built program and deletes that copy.
		internal static void StopAndDelete(Process service, string dir)
		{
			if (service != null && !service.HasExited)
			{
				service.Kill();
				service.WaitForExit(5000);
			}
			service?.Dispose();
			// Files of a process that has just been killed may still be in use. A leftover
			// temporary folder doesn't fail the test.
			try
			{
				Directory.Delete(dir, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
