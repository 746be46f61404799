using System;

namespace Unity.Licensing.Infrastructure
{
    /// <summary>
    /// Any extensions we want to make to DateTime
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Given a date, output a string in an ISO 8601 format in machine format
        /// </summary>
        public static string ToIso(this DateTime date)
        {
            return date.ToString("o");
        }

        /// <summary>
        /// Given a date, output a string in an ISO 8601 format for just the date portion in machine format
        /// </summary>
        public static string ToShortIso(this DateTime date)
        {
            return date.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Given a date, output a string in an ISO 8601 format in display format in local time
        /// </summary>
        public static string ToDisplayLocal(this DateTime date)
        {
            return date.ToLocalTime().ToIsoDiplay();
        }

        /// <summary>
        /// Given a date, output a string in an ISO 8601 format in display format
        /// </summary>
        public static string ToIsoDiplay(this DateTime date)
        {
            var isoDate = date.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
            return $"{isoDate} ({date.Kind})";
        }

        /// <summary>
        /// Given a date, output a number of milliseconds since Jan 1, 1970 UTC
        /// </summary>
        public static long ToUnixTimeMilliseconds(this DateTime date)
        {
            return new DateTimeOffset(date).ToUnixTimeMilliseconds();
        }
    }
}
