using System;

namespace FenriRio.Core {
	// Unix timestamps (seconds since 1970-01-01 UTC) to and from local DateTime.
	public static class DateTimeUtils {
		public static long DateTimeToTimeStamp(DateTime dateTime) {
			// ToUniversalTime takes a DateTime of Unspecified kind as local time.
			return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
		}

		public static DateTime TimestampToDateTime(ulong timestamp) {
			return DateTimeOffset.FromUnixTimeSeconds((long)timestamp).LocalDateTime;
		}
	}
}
