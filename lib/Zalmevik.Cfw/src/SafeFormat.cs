using System;
using System.Globalization;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// string.Format that never throws: a format that does not fit its arguments comes back with
    /// the arguments appended.
    /// </summary>
    public static class SafeFormat
    {
        public static string Format(string format, params object[] args)
        {
            if (format == null)
            {
                return string.Empty;
            }
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(", ", Array.ConvertAll(args, a => a == null ? "null" : a.ToString()));
            }
        }
    }
}
