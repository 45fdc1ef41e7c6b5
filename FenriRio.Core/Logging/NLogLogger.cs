/*
 * Adapts NLog to the Logger base class, and each level method forwards the message and its format
 * arguments to an NLog logger of the given name. CustomLog registers a file target with archiving
 * once per name, adds a rule routing that name's events to it, and then refreshes existing
 * loggers. The static constructor hooks process exit so NLog flushes and shuts down before the
 * process ends.
 */
using NLog;
using NLog.Targets;
using System.IO;

namespace FenriRio.Core.Logging {

	public class NLogLogger : Logger {
		public const string DefaultLayout = "${date:format=HH\\:mm\\:ss.fff}|${level}|${message}";

		protected NLog.Logger _logger;

		private static bool _logManagerConfigured = false;

		static NLogLogger() {
			System.AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
		}

		public NLogLogger(string name) {
			_logger = LogManager.GetLogger(name);
		}

		public static NLogLogger CustomLog(
			string name,
			string logDirectory,
			string fileName,
			LogLevel logLevel = LogLevel.Debug,
			string layout = DefaultLayout,
			int maxArchiveFiles = 5,
			FileArchivePeriod archiveEvery = FileArchivePeriod.Day,
			ArchiveNumberingMode archiveNumbering = ArchiveNumberingMode.Date
			) {

			// An existing target with this name is reused, so repeated calls with the same name
			// add nothing and their other arguments are ignored.
			if (LogManager.Configuration.FindTargetByName(name) == null) {
				string file = Path.Combine(logDirectory, fileName);
				// Archives sit beside the log with NLog's archive placeholder in front; for
				// example, logs and app.log give logs/{#}.app.log.
				string archiveFilePattern = Path.Combine(logDirectory, $"{{#}}.{fileName}");

				FenriRioLogger.Instance.Info("Creating new logger {0} as file {1}", name, file);

				var newTarget = new FileTarget(name) {
					FileName = file,
					Layout = layout,
					ArchiveEvery = archiveEvery,
					MaxArchiveFiles = maxArchiveFiles,
					ArchiveFileName = archiveFilePattern,
					ArchiveNumbering = archiveNumbering
				};
				LogManager.Configuration.AddTarget(newTarget);
				// Events from the logger with this name, from logLevel up to Fatal, go to the new
				// target.
				LogManager.Configuration.AddRule(logLevel.ToNLogLevel(), global::NLog.LogLevel.Fatal, newTarget, name);
				LogManager.ReconfigExistingLoggers();
			}

			return new NLogLogger(name);
		}

		private static void CurrentDomain_ProcessExit(object sender, System.EventArgs e) {
			LogManager.Flush();
			LogManager.Shutdown();
		}

		/// <summary>
		/// Leaves _logger unassigned, so a subclass must set it before any log method runs.
		/// </summary>
		protected NLogLogger() { }

		protected override void _Debug(string message, params object[] arguments) {
			_logger.Debug(message, arguments);
		}

		protected override void _Error(string message, params object[] arguments) {
			_logger.Error(message, arguments);
		}

		protected override void _Fatal(string message, params object[] arguments) {
			_logger.Fatal(message, arguments);
		}

		protected override void _Info(string message, params object[] arguments) {
			_logger.Info(message, arguments);
		}

		protected override void _Trace(string message, params object[] arguments) {
			_logger.Trace(message, arguments);
		}

		protected override void _Warn(string message, params object[] arguments) {
			_logger.Warn(message, arguments);
		}
	}
}
