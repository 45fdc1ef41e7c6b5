/*
 * Gives each log level one public entry point and routes it to the matching abstract method that a
 * concrete logger implements. When arguments are present, the message and arguments pass through
 * as a format string and its values. When there are none, the message becomes the sole argument of
 * "{0}".
 */
using System;

namespace FenriRio.Core.Logging {

	// Base of FenriRio's loggers: a message without arguments is logged as written, never formatted.
	public abstract class Logger {
		protected abstract void _Debug(string message, params object[] arguments);
		protected abstract void _Info(string message, params object[] arguments);
		protected abstract void _Warn(string message, params object[] arguments);
		protected abstract void _Error(string message, params object[] arguments);
		protected abstract void _Fatal(string message, params object[] arguments);
		protected abstract void _Trace(string message, params object[] arguments);

		public void Debug(string message, params object[] arguments) {
			// A message such as "set {a}" with no arguments is never parsed as a format string, so
			// its braces reach the log as written.
			if (HasArguments(arguments)) _Debug(message, arguments); else _Debug("{0}", message);
		}

		public void Info(string message, params object[] arguments) {
			if (HasArguments(arguments)) _Info(message, arguments); else _Info("{0}", message);
		}

		public void Warn(string message, params object[] arguments) {
			if (HasArguments(arguments)) _Warn(message, arguments); else _Warn("{0}", message);
		}

		public void Error(string message, params object[] arguments) {
			if (HasArguments(arguments)) _Error(message, arguments); else _Error("{0}", message);
		}

		public void Fatal(string message, params object[] arguments) {
			if (HasArguments(arguments)) _Fatal(message, arguments); else _Fatal("{0}", message);
		}

		public void Trace(string message, params object[] arguments) {
			if (HasArguments(arguments)) _Trace(message, arguments); else _Trace("{0}", message);
		}

		/// <summary>
		/// The exception is the one argument of "{0}", so it takes the formatted path and is
		/// rendered by the implementation.
		/// </summary>
		public void ErrorException(Exception exception) {
			Error("{0}", exception);
		}

		public void WarnException(Exception exception) {
			Warn("{0}", exception);
		}

		/// <summary>
		/// A null array, which comes from passing an explicit null as the params argument, and an
		/// empty array both count as no arguments.
		/// </summary>
		private static bool HasArguments(object[] arguments) {
			return arguments != null && arguments.Length > 0;
		}
	}
}
