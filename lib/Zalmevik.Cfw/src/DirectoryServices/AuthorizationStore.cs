using System;
using System.Globalization;
using System.Linq;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Reads the values an authorization store keeps in directory attributes: single values, and
    /// keyword values, written "keyword:value" (one value of a multi-valued attribute each) or
    /// "keyword=value" (one line each).
    /// </summary>
    public static class AuthorizationStore
    {
        public static string GetSingleValue(DirectoryObject obj, AttributeType attribute)
        {
            return (string)obj.Properties[attribute];
        }

        /// <summary>
        /// The value of the first "keyword:value" entry of the attribute; null when there is none.
        /// </summary>
        public static string GetKeywordValue(DirectoryObject obj, AttributeType attribute, string keyword)
        {
            return Find(obj.Properties[attribute].Cast<object>().Select(v => v.ToString()), keyword, ':');
        }

        /// <summary>
        /// The value of the first "keyword=value" line of the attribute; null when there is none.
        /// </summary>
        public static string GetKeywordLineValue(DirectoryObject obj, AttributeType attribute, string keyword)
        {
            var lines = obj.Properties[attribute].Cast<object>().SelectMany(v => v.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            return Find(lines, keyword, '=');
        }

        /// <summary>
        /// The "keyword=value" time (UTC) of the attribute; null when there is none.
        /// </summary>
        public static DateTime? GetDateTime(DirectoryObject obj, AttributeType attribute, string keyword)
        {
            var value = GetKeywordLineValue(obj, attribute, keyword);
            if (string.IsNullOrEmpty(value)) return null;
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        private static string Find(System.Collections.Generic.IEnumerable<string> entries, string keyword, char separator)
        {
            var prefix = keyword + separator;
            var entry = entries.FirstOrDefault(e => e.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : entry.Substring(prefix.Length);
        }
    }
}
