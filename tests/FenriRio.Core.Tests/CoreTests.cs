/*
 * Tests parts of FenriRio.Core: XmlConfiguration, reached through a subclass with an empty
 * CompleteConfiguration; NLogLogger message formatting and CustomLog file output; and
 * DateTimeUtils conversions to and from Unix seconds. The logging tests replace NLog's global
 * configuration with one that routes to a memory or file target.
 */
using System;
using System.IO;
using FenriRio.Core;
using FenriRio.Core.Configuration;
using FenriRio.Core.Logging;
using NLog.Targets;
using Xunit;

namespace FenriRio.Core.Tests {
	public class CoreTests {
		/// <summary>
		/// The empty override lets any XML file load without further setup.
		/// </summary>
		private class FileConfiguration : XmlConfiguration {
			public FileConfiguration(string file) : base(file) { }
			protected override void CompleteConfiguration() { }
		}

		[Fact]
		public void XmlConfigurationReadsValuesChildrenAndAttributes() {
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<root><port>1555</port><db name=\"setup\"><path>a.db3</path></db></root>");
			var config = new FileConfiguration(file);
			// Indexing by element name gives a node: Value or ValueAs<T> for its text, Attributes
			// by name, and a further index for child elements.
			Assert.Equal(1555, config["port"].ValueAs<int>());
			Assert.Equal("setup", config["db"].Attributes["name"]);
			Assert.Equal("a.db3", config["db"]["path"].Value);
			File.Delete(file);
		}

		[Theory]
		[InlineData("<root><port>1555</port></root>")]
		[InlineData("<?xml version=\"1.0\"?>\n<!-- settings -->\n<root><port>1555</port></root>")]
		public void XmlConfigurationRootIsTheDocumentElement(string xml) {
			string file = Path.GetTempFileName();
			File.WriteAllText(file, xml);
			Assert.Equal(1555, new FileConfiguration(file)["port"].ValueAs<int>());
			File.Delete(file);
		}

		[Fact]
		public void XmlConfigurationMissingFileThrowsFenriRioException() {
			var e = Assert.Throws<FenriRioException>(() => new FileConfiguration("/nonexistent/missing.config"));
			Assert.Contains("missing.config", e.Message);
		}

		[Fact]
		public void NLogLoggerLogsBracesAsWrittenAndFormatsArguments() {
			var memory = new MemoryTarget("mem") { Layout = "${level}|${message}" };
			var config = new NLog.Config.LoggingConfiguration();
			config.AddRuleForAllLevels(memory, "coretest");
			NLog.LogManager.Configuration = config;

			var log = new NLogLogger("coretest");
			// With no arguments, the braces and {0} must be logged as written, not treated as
			// format placeholders.
			log.Info("{\"DeviceIdCode\":\"ABC\",\"Slaves\":[{0}]}");
			log.Warn("device {0} slave {1}", "ABC", 3);
			log.ErrorException(new InvalidOperationException("boom"));

			Assert.Equal("Info|{\"DeviceIdCode\":\"ABC\",\"Slaves\":[{0}]}", memory.Logs[0]);
			Assert.Equal("Warn|device ABC slave 3", memory.Logs[1]);
			Assert.StartsWith("Error|System.InvalidOperationException: boom", memory.Logs[2]);
		}

		[Fact]
		public void CustomLogAddsFileTargetAtRequestedLevel() {
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			NLog.LogManager.Configuration = new NLog.Config.LoggingConfiguration();
			var log = NLogLogger.CustomLog("customtest", dir, "custom.log", LogLevel.Info);
			log.Debug("hidden");
			log.Info("shown");
			// Flush makes the file target write out before the file is read.
			NLog.LogManager.Flush();
			string text = File.ReadAllText(Path.Combine(dir, "custom.log"));
			Assert.Contains("|Info|shown", text);
			Assert.DoesNotContain("hidden", text);
		}

		[Fact]
		public void DateTimeUtilsRoundTripsUnixSeconds() {
			Assert.Equal(0L, DateTimeUtils.DateTimeToTimeStamp(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
			var now = new DateTime(2026, 12, 10, 14, 30, 15, DateTimeKind.Local);
			long ts = DateTimeUtils.DateTimeToTimeStamp(now);
			// A local time in whole seconds survives the round trip exactly; the 1970 UTC case
			// checks that the epoch maps to 0.
			Assert.Equal(now, DateTimeUtils.TimestampToDateTime((ulong)ts));
		}
	}
}
