/*
 * Converts between DateTime values and invariant-culture timestamp text. Sub-second parts are
 * dropped on the way out, and text not in exactly that format makes ToDateTime throw
 * FormatException.
 */
using System;
using System.Globalization;

namespace LorviRio.MgmtTool.Api.Helpers
{
    public static class DateTimeHelper
    {
        private const string TIMESTAMP_FORMAT = "yyyy-MM-dd_HH-mm-ss";

        public static DateTime ToDateTime(string name)
        {
            return DateTime.ParseExact(name, TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
        }

        public static string ToString(DateTime timestamp)
        {
            return timestamp.ToString(TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
        }
    }
}
