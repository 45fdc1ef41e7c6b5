// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceManager (Windows service control manager, not served).
// The services' registry is one JSON file per service, <ServiceName>.service.json, in the folder
// Win32Services under the user's local application data (on Linux $XDG_DATA_HOME or ~/.local/share).
// CreateOrUpdateService writes the definition and, when asked to start, launches the binary path's command
// line (its first token, quoted or not, is the program) as a process without console (its id is kept in the
// file); DeleteService removes the file and asks that process to stop with SIGTERM, as the service control
// manager is the only one that can stop it here.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DasMulli.Win32.ServiceUtils
{
	public class Win32ServiceManager
	{
		private class ServiceRecord
		{
			public ServiceDefinition Definition { get; set; }
			public int ProcessId { get; set; }
		}

		private const int SIGTERM = 15;

		[DllImport("libc", SetLastError = true)]
		private static extern int kill(int pid, int sig);

		private static string RecordPath(string serviceName)
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Win32Services");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, serviceName + ".service.json");
		}

		public void CreateOrUpdateService(ServiceDefinition serviceDefinition, bool start = false)
		{
			ServiceRecord record = new ServiceRecord { Definition = serviceDefinition };
			if (start)
			{
				string commandLine = serviceDefinition.BinaryPath.Trim();
				// the program is the first token, in quotes when its path holds spaces (as Windows reads it)
				int split = commandLine.StartsWith('"') ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ');
				ProcessStartInfo startInfo = new ProcessStartInfo((split <= 0 ? commandLine : commandLine.Substring(0, split)).Trim('"'), split <= 0 ? "" : commandLine.Substring(split).TrimStart())
				{
					UseShellExecute = false,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				};
				Process process = Process.Start(startInfo);
				process.OutputDataReceived += (s, e) => { };
				process.ErrorDataReceived += (s, e) => { };
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				record.ProcessId = process.Id;
			}
			File.WriteAllText(RecordPath(serviceDefinition.ServiceName), JsonSerializer.Serialize(record));
		}

		public void DeleteService(string serviceName)
		{
			string path = RecordPath(serviceName);
			if (!File.Exists(path))
			{
				throw new InvalidOperationException("The specified service does not exist as an installed service: " + serviceName);
			}
			ServiceRecord record = JsonSerializer.Deserialize<ServiceRecord>(File.ReadAllText(path));
			File.Delete(path);
			if (record.ProcessId > 0)
			{
				try
				{
					using (Process process = Process.GetProcessById(record.ProcessId))
					{
						kill(process.Id, SIGTERM);
					}
				}
				catch (ArgumentException)
				{
					// il processo del servizio non e' piu' in esecuzione
				}
			}
		}
	}
}
