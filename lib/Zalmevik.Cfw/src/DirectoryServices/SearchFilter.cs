using System;
using System.Text;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// An LDAP search filter (RFC 4515); ToString gives its text, with values escaped.
    /// </summary>
    public class SearchFilter
    {
        private readonly string m_text;

        private SearchFilter(string text)
        {
            m_text = text;
        }

        /// <summary>
        /// (attribute=value); a byte array matches on its raw bytes.
        /// </summary>
        public static SearchFilter EqualityMatch(AttributeType attribute, object value)
        {
            // Only the value is escaped. The attribute name is inserted as it is.
            return new SearchFilter("(" + attribute.AttributeName + "=" + Escape(value) + ")");
        }

        public static SearchFilter And(params SearchFilter[] filters)
        {
            // With no filters this gives "(&)".
            return new SearchFilter("(&" + string.Concat(Array.ConvertAll(filters, f => f.m_text)) + ")");
        }

        public static SearchFilter Or(params SearchFilter[] filters)
        {
            return new SearchFilter("(|" + string.Concat(Array.ConvertAll(filters, f => f.m_text)) + ")");
        }

        public static SearchFilter IsClass(ClassType classType)
        {
            // The class name comes from ToString and is not escaped.
            return new SearchFilter("(objectClass=" + classType + ")");
        }

        /// <summary>
        /// The attribute has a value containing the text.
        /// </summary>
        public static SearchFilter Contains(AttributeType attribute, string value)
        {
            // The value is escaped, so its own wildcards match literally: "a*b" gives
            // "(attr=*a\2ab*)".
            return new SearchFilter("(" + attribute.AttributeName + "=*" + Escape(value) + "*)");
        }

        private static string Escape(object value)
        {
            StringBuilder text = new StringBuilder();
            byte[] bytes = value as byte[];
            if (bytes != null)
            {
                foreach (byte b in bytes)
                {
                    // Each byte becomes an escaped hex pair, so {0x0A, 0xFF} gives "\0a\ff". This
                    // is how binary attributes such as GUIDs are matched.
                    text.AppendFormat("\\{0:x2}", b);
                }
                return text.ToString();
            }
            // Numbers and dates are formatted with the invariant culture, so the filter does not
            // depend on the thread's culture.
            foreach (char c in Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))
            {
                // These five characters must be escaped in a filter value: "(" becomes "\28".
                if (c == '*' || c == '(' || c == ')' || c == '\\' || c == '\0')
                {
                    text.AppendFormat("\\{0:x2}", (int)c);
                }
                else
                {
                    text.Append(c);
                }
            }
            return text.ToString();
        }

        public override string ToString()
        {
            return m_text;
        }
    }
}
