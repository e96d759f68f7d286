using System;
using System.Globalization;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// string.Format with the invariant culture that never throws on a bad format: the format
    /// string and the arguments are then returned as they are.
    /// </summary>
    public static class SafeFormat
    {
        public static string Format(string format, params object[] args)
        {
            if (format == null)
                return string.Empty;
            if (args == null || args.Length == 0)
                return format;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(", ", args);
            }
        }
    }
}
