/*
 * Parses an invariant-culture date string, normalises it to UTC and returns it as local time, or
 * null when parsing fails.
 */
using System;
using System.Globalization;

namespace home_file_manager {

    public static class DateTimeUtil {

        public static DateTime? Decode(string text) {
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime utcDateTime)) {
                return null;
            }
            return utcDateTime.ToLocalTime();
        }
    }
}
