/*
 * Severity levels, where Off is -1 and Trace is 99, the highest.
 */
namespace FenriRio.Core.Logging {
	public enum LogLevel {
		Off = -1,
		Fatal = 0,
		Error = 10,
		Warn = 20,
		Info = 30,
		Debug = 40,
		Trace = 99
	};
}
