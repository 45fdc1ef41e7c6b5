/*
 * Tests IIS_Gateway.IisConfigurator in two ways: in process, with settings from the shipped
 * IIS_Gateway_Configurator.dll.config written to a temporary file that ConfigurationManager is
 * pointed at, and as the console program, run under script so that its key prompts work. Both ways
 * write the store file at ServerManager.ApplicationHostConfigurationPath, which each test starts
 * without and reads back as XML afterwards. RunInTerminal walks a fixed dialog of expected prompts
 * and typed answers and returns the whole transcript for the asserts.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using Xunit;

namespace IisConfigurator.Tests
{
    // One class: the in-process runs and the program runs share the IIS stand-in's file in the test output folder.
    public class IisConfiguratorTests : IDisposable
    {
        private static readonly string ShippedSettings = Path.Combine(AppContext.BaseDirectory, "IIS_Gateway_Configurator.dll.config");
        /// <summary>
        /// Static, so every test in the run writes the same temporary settings file, named once
        /// when the type loads.
        /// </summary>
        private static readonly string TestSettings = Path.Combine(Path.GetTempPath(), $"iis13-{Guid.NewGuid():N}.config");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own web-app folder
        /// name.
        /// </summary>
        private readonly string webAppDir = Path.Combine(Path.GetTempPath(), $"iis13-wa-{Guid.NewGuid():N}");

        static IisConfiguratorTests()
        {
            // ConfigurationManager reads the file named here from its first use on.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", TestSettings);
        }

        public IisConfiguratorTests()
        {
            // Each test starts with no store file, so any site, pool or location found later was
            // written by that test.
            if (File.Exists(ServerManager.ApplicationHostConfigurationPath)) File.Delete(ServerManager.ApplicationHostConfigurationPath);
        }

        public void Dispose()
        {
            if (Directory.Exists(webAppDir)) Directory.Delete(webAppDir, true);
            // Deleted after every test; UseSettings writes it again before the next test reads it.
            File.Delete(TestSettings);
        }

        // The shipped settings with some values changed.
        private static void UseSettings(string siteName, string hostName, string port)
        {
            var doc = XDocument.Load(ShippedSettings);
            // Keyed by the key attribute; a missing key makes the indexers below throw, and a
            // repeated key makes ToDictionary throw.
            var values = doc.Root.Element("appSettings").Elements("add").ToDictionary(e => (string)e.Attribute("key"));
            values["SiteName"].SetAttributeValue("value", siteName);
            values["SiteHostName"].SetAttributeValue("value", hostName);
            values["SitePort"].SetAttributeValue("value", port);
            doc.Save(TestSettings);
            // Drops the cached appSettings so that the next read inside IisConfigurator sees the
            // file just saved.
            ConfigurationManager.RefreshSection("appSettings");
        }

        private static XElement Store() => XDocument.Load(ServerManager.ApplicationHostConfigurationPath).Root;

        [Fact]
        public void ConfigureIisCreatesSiteAndPoolReplacesExistingSiteAndAddsJsonMimeMapOnce()
        {
            UseSettings("GwTest", "gw.test", "8123");
            var configurator = new IIS_Gateway.IisConfigurator(webAppDir, true);
            Assert.Equal(8123, configurator.SitePort);

            // Runs twice: the second run has to replace the site from the first, and the asserts
            // below then find one site, one pool and one mime map.
            Assert.True(configurator.ConfigureIIS());
            Assert.True(configurator.ConfigureIIS());

            var store = Store();
            var site = Assert.Single(store.Descendants("site"));
            Assert.Equal("GwTest", (string)site.Attribute("name"));
            // The binding has the form address:port:host, here any address, port 8123 and host
            // gw.test.
            Assert.Equal("*:8123:gw.test", (string)site.Descendants("binding").Single().Attribute("bindingInformation"));
            Assert.Equal(webAppDir, (string)site.Descendants("virtualDirectory").Single().Attribute("physicalPath"));
            Assert.Equal("UVIX", (string)site.Element("applicationDefaults").Attribute("applicationPool"));
            Assert.Equal("true", (string)site.Element("traceFailedRequestsLogging").Attribute("enabled"));
            Assert.Equal("UVIX", (string)Assert.Single(store.Descendants("applicationPools").Elements()).Attribute("name"));
            var mimeMap = Assert.Single(store.Elements("location").Where(l => (string)l.Attribute("path") == "GwTest").Descendants("mimeMap"));
            Assert.Equal(".json", (string)mimeMap.Attribute("fileExtension"));
            Assert.Equal("application/json", (string)mimeMap.Attribute("mimeType"));
            Assert.True(Directory.Exists(webAppDir));
        }

        [Fact]
        public void InvalidSitePortSettingFallsBackTo8080()
        {
            // "80a" does not parse as a port, so the configurator is expected to fall back to
            // 8080.
            UseSettings("GwTest", "", "80a");
            Assert.Equal(8080, new IIS_Gateway.IisConfigurator(webAppDir, true).SitePort);
        }

        [Fact]
        public void SiteNameWithInvalidCharacterIsRefused()
        {
            UseSettings("Gw/Test", "", "8123");
            // The '/' in the name stops the run before anything is written: no store file is
            // created and no web-app folder appears.
            Assert.False(new IIS_Gateway.IisConfigurator(webAppDir, true).ConfigureIIS());
            Assert.False(File.Exists(ServerManager.ApplicationHostConfigurationPath));
            Assert.False(Directory.Exists(webAppDir));
        }

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            // With no arguments the program prints its usage line and waits for a key.
            var output = RunInTerminal("", "Press any key to continue...", "x");
            Assert.Contains("Please provide installation folder of web app as execution parameter. Configuration aborted.", output);
        }

        // Install question, default yes: n refuses; Enter installs through DISM (cmd.exe: none here) and the IIS check fails.
        [Theory]
        [InlineData("n\r", "Installation aborted.")]
        [InlineData("\r", "IIS not installed")]
        public void InstallQuestionAnswers(string answer, string expected)
        {
            // The folder is wrapped in single quotes because the whole command line goes through
            // the shell that script -c starts.
            var output = RunInTerminal($"'{webAppDir}'",
                "Do you want to install IIS? ([Y/n] then press enter)", answer,
                "Press any key to continue...", "x");
            Assert.Contains(expected, output);
        }

        // Port question, default no: y keeps the settings' port; Enter asks for one. Then the firewall step fails here.
        [Theory]
        [InlineData("y\r", "", "*:8080:")]
        [InlineData("\r", "9090\r", "*:9090:")]
        public void PortQuestionAnswersThenFirewallStepReportsItsError(string answer, string typedPort, string binding)
        {
            var dialog = new[] { "Do you want to use the default port (8080) for the web connection? ([y/N] then press enter)", answer };
            // Only the Enter answer leads to the port prompt, so the typed port is added to the
            // dialog in that case alone.
            if (typedPort != "") dialog = dialog.Concat(new[] { "Insert port number to assing to web app, then press enter:", typedPort }).ToArray();
            // The pair with an empty answer waits for the firewall error and types nothing; the
            // two prompts after it are matched as separate occurrences because each search starts
            // past the previous match.
            var output = RunInTerminal($"'{webAppDir}' false true",
                dialog.Concat(new[] { "Exception while configuring firewall.", "", "Press any key to continue...", "x", "Press any key to continue...", "x" }).ToArray());
            Assert.Contains("Configuration process ended successfully!", output);
            // The site is still written, with an empty host name: port 8080 from the settings when
            // y is answered, the typed 9090 otherwise.
            Assert.Equal(binding, (string)Store().Descendants("binding").Single().Attribute("bindingInformation"));
        }

        // Runs the program in a pseudo-terminal (ConsoleHelper reads keys from a console): dialog is pairs of
        // (text to wait for, keys to type then). Returns what the terminal showed.
        private static string RunInTerminal(string arguments, params string[] dialog)
        {
            // Uses the dotnet host that is running the tests when there is one, otherwise whatever
            // dotnet the PATH finds.
            var dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
            var program = Path.Combine(AppContext.BaseDirectory, "IIS_Gateway_Configurator.dll");
            // script -q -e -f -c runs the command under a pseudo-terminal, quietly, returning the
            // child's exit code and flushing output as it comes; the transcript file goes to
            // /dev/null, and the terminal output arrives on script's standard output.
            var info = new ProcessStartInfo("script", new[] { "-qefc", $"'{dotnet}' '{program}' {arguments}", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            info.Environment["TERM"] = "dumb";
            var output = new StringBuilder();
            using (var process = Process.Start(info))
            {
                // Lines arrive on a thread-pool thread while the loop below reads the text, hence
                // the lock that Text also takes.
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // Holds the index just past the last matched prompt, so each prompt is searched
                // for only in newer output and repeated prompts are matched in order.
                var seen = 0;
                for (var i = 0; i < dialog.Length; i += 2)
                {
                    var deadline = DateTime.UtcNow.AddSeconds(30);
                    int found;
                    while ((found = Text(output).IndexOf(dialog[i], seen, StringComparison.Ordinal)) < 0)
                    {
                        // Each prompt gets 30 s; on timeout the failure message carries the whole
                        // transcript.
                        Assert.True(DateTime.UtcNow < deadline, $"Waited for \"{dialog[i]}\"; terminal showed:\n{Text(output)}");
                        Thread.Sleep(20);
                    }
                    seen = found + dialog[i].Length;
                    // Keys are written raw with no newline added, and "\r" plays the Enter key.
                    process.StandardInput.Write(dialog[i + 1]);
                    process.StandardInput.Flush();
                }
                // The timed wait bounds a hung program; the untimed call after it waits for the
                // asynchronous output handlers to finish, so the transcript is complete.
                Assert.True(process.WaitForExit(30000), "The program did not end:\n" + Text(output));
                process.WaitForExit();
                // With -e this is the program's own exit code.
                Assert.Equal(0, process.ExitCode);
            }
            return Text(output);
        }

        private static string Text(StringBuilder output)
        {
            lock (output) return output.ToString();
        }
    }
}
