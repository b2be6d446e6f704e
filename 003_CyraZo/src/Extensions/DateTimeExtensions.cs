/*
 * Converts between DateTime and Unix milliseconds. ToUnixTimeMilliseconds converts to UTC first,
 * so Local and Unspecified values are both treated as local time.
 */
using System;

namespace CyraZo.Extensions
{
    public static class DateTimeExtensions
    {
        public static long ToUnixTimeMilliseconds(this DateTime time)
        {
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The UTC time of the milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static DateTime UnixMillisecondTimeToDateTime(this long milliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
        }
    }
}
