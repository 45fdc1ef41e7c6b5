/*
 * Maps FenriRio's own log levels to the NLog levels of the same name, for loggers built on NLog.
 */
namespace FenriRio.Core.Logging {
	public static class LogLevelExtensions {
		public static NLog.LogLevel ToNLogLevel(this LogLevel level) {
			switch (level) {
				case LogLevel.Fatal: return NLog.LogLevel.Fatal;
				case LogLevel.Error: return NLog.LogLevel.Error;
				case LogLevel.Warn: return NLog.LogLevel.Warn;
				case LogLevel.Info: return NLog.LogLevel.Info;
				case LogLevel.Debug: return NLog.LogLevel.Debug;
				case LogLevel.Trace: return NLog.LogLevel.Trace;
				// Any other value, such as a number cast to LogLevel that names no member, turns
				// logging off.
				default: return NLog.LogLevel.Off;
			}
		}
	}
}
