using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Torvoza.Core
{
    /// <summary>
    /// Reads ADO values and Json.NET tokens leniently: null, DBNull and unreadable values give 0 or
    /// an empty string, and a JValue gives its plain value.
    /// </summary>
    public static class ConvertService
    {
        public static int ConvertToInt(object value)
        {
            int result;
            return int.TryParse(ConvertToString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static string ConvertToString(object value)
        {
            JValue token = value as JValue;
            return Convert.ToString(token != null ? token.Value : value, CultureInfo.InvariantCulture);
        }
    }
}
