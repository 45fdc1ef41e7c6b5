/*
 * An exception type that carries a message together with the exception that caused it.
 */
using System;

namespace FenriRio.Core {
	public class FenriRioException : Exception {
		public FenriRioException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
