/*
 * Lazily creates one shared NLog-backed logger named fenririo on first access and returns it
 * afterwards.
 */
using NLog;
using NLog.Config;

namespace FenriRio.Core.Logging {
	public class FenriRioLogger {
		private static Logger _instance;
		public static Logger Instance {
			get {
				if (_instance == null) {
					_instance = new NLogLogger("fenririo");
				}
				return _instance;
			}
		}

		public FenriRioLogger() {
		}
	}
}
