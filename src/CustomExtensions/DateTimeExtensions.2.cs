/*
 * Formats dates as ISO 8601 time or date-time text, then appends a UTC offset given by the caller.
 * The offset is only written after the text; the clock value itself is not shifted. The nullable
 * overloads return null when there is no value. Otherwise they use the same private formatters as
 * the plain overloads.
 */
using System;
using System.Globalization;

namespace Resto.Front.Api.MineNor.CustomExtensions
{
    public static class DateTimeExtensions
    {
        public static string FormatIsoTimeWithOffset(this DateTime? dt, TimeSpan offset)
        {
            if (!dt.HasValue) return null;
            return TimeFormat(dt.Value, offset);
        }

        public static string FormatIsoTimeWithOffset(this DateTime dt, TimeSpan offset)
        {
            return TimeFormat(dt, offset);
        }

        private static string TimeFormat(DateTime dt, TimeSpan offset)
        {
            // The custom hh format drops the sign, so the sign is added here. An offset of -3h
            // gives -03:00, and a zero offset gives +00:00.
            var timeSpanSign = offset < TimeSpan.Zero ? "-" : "+";
            var offsetFormat = offset.ToString(@"hh\:mm");
            // Example: 14:05:00 with an offset of 3h gives 14:05:00+03:00.
            return dt.ToString("HH:mm:ss") + timeSpanSign + offsetFormat;
        }

        public static string FormatIsoDateTimeWithOffset(this DateTime? dt, TimeSpan offset)
        {
            if (!dt.HasValue) return null;
            return DateTimeFormat(dt.Value, offset);
        }

        public static string FormatIsoDateTimeWithOffset(this DateTime dt, TimeSpan offset)
        {
            return DateTimeFormat(dt, offset);
        }

        /// <summary>
        /// ISO 8601 whatever the machine's locale: 2023-03-24T12:00:00+03:00.
        /// </summary>
        private static string DateTimeFormat(DateTime dt, TimeSpan offset)
        {
            var timeSpanSign = offset < TimeSpan.Zero ? "-" : "+";
            var offsetFormat = offset.ToString(@"hh\:mm");
            return dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + timeSpanSign + offsetFormat;
        }
    }
}
