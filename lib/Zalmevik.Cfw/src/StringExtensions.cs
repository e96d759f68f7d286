using System;
using System.Text;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// String operations that .NET Framework lacks.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces every occurrence of oldValue, compared as comparison says.
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            var result = new StringBuilder();
            var start = 0;
            int index;
            while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(value, start, value.Length - start).ToString();
        }
    }
}
