/*
 * Holds the smallest SqlDateTime value as a DateTime and a five-minute cache duration.
 */
using System;
using System.Data.SqlTypes;

namespace ZenviVik.Helpers
{
    internal static class Constants
    {
        public static readonly DateTime MinDate = SqlDateTime.MinValue.Value;

        public static readonly TimeSpan CacheTimeSpan = TimeSpan.FromMinutes(5);
    }
}
