/*
 * Formats DateTime values as ISO-style time or date-time strings and appends an explicitly
 * supplied UTC offset. The nullable overloads return null for a missing value; otherwise all
 * overloads delegate to the two private formatters.
 */
using System;
using System.Globalization;

namespace Resto.Front.Api.MineNor.CustomExtensions
{
    public static class DateTimeExtensions
    {
        public static string FormatIsoTimeWithOffset(this DateTime? dt, TimeSpan offset)
        {
            if (dt == null)
                return null;

            return TimeFormat(dt.Value, offset);
        }

        public static string FormatIsoTimeWithOffset(this DateTime dt, TimeSpan offset)
        {
            return TimeFormat(dt, offset);
        }

        private static string TimeFormat(DateTime dt, TimeSpan offset)
        {
            string sign = offset < TimeSpan.Zero ? "-" : "+";
            // A custom TimeSpan format prints only the magnitude, with no sign, which is why the
            // sign is chosen separately; an offset of minus three hours gives "-" plus "03:00".
            string offsetString = offset.ToString(@"hh\:mm");
            // The clock value is printed as it stands and is not converted to the offset, so the
            // caller must pass a time already expressed in that offset.
            return dt.ToString(@"HH:mm:ss") + sign + offsetString;
        }

        public static string FormatIsoDateTimeWithOffset(this DateTime? dt, TimeSpan offset)
        {
            if (dt == null)
                return null;

            return DateTimeFormat(dt.Value, offset);
        }

        public static string FormatIsoDateTimeWithOffset(this DateTime dt, TimeSpan offset)
        {
            return DateTimeFormat(dt, offset);
        }

        private static string DateTimeFormat(DateTime dt, TimeSpan offset)
        {
            string sign = offset < TimeSpan.Zero ? "-" : "+";
            string offsetString = offset.ToString(@"hh\:mm");
            // With invariant culture the result has the shape yyyy-MM-ddTHH:mm:ss+03:00 for a
            // three-hour offset, independent of the machine's regional settings.
            return dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + sign + offsetString;
        }
    }
}
