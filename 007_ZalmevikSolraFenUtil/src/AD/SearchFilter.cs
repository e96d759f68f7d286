/*
 * Builds LDAP filter strings from composable parts. The static factories return ISearchFilter
 * objects whose text is fixed when they are built: simple comparisons escape the value, binary
 * comparisons hex-escape every byte, and combinations wrap their children's text after an
 * operator. Example: And(EqualityMatch("objectClass", "user"), Not(Present("mail"))) gives
 * (&(objectClass=user)(!(mail=*))).
 */
using System.Text;

namespace Zalmevik.SolraFen.Util.AD
{
    public class SearchFilter
    {
        const string AND = "&";
        const string OR = "|";
        const string NOT = "!";

        const string EQUAL = "=";
        const string APPROX = "~=";
        const string GREATER_OR_EQUAL = ">=";
        const string LESS_OR_EQUAL = "<=";
        /// <summary>
        /// Extensible-match operators. Example: BitwiseAnd("flags", "2") gives
        /// (flags:1.2.840.113556.1.4.803:=2).
        /// </summary>
        const string BITWISE_AND = ":1.2.840.113556.1.4.803:=";
        const string BITWISE_OR = ":1.2.840.113556.1.4.804:=";

        /// <summary>
        /// No instance can be created outside this class, so callers use only the static factories.
        /// </summary>
        private SearchFilter()
        {
        }

        #region Combination filter factories
        public static ISearchFilter And(params ISearchFilter[] filters)
        {
            return new CombineFilter(AND, filters);
        }

        public static ISearchFilter Or(params ISearchFilter[] filters)
        {
            return new CombineFilter(OR, filters);
        }

        public static ISearchFilter Not(ISearchFilter filter)
        {
            return new CombineFilter(NOT, filter);
        }
        #endregion

        #region Simple filter factories
        public static ISearchFilter EqualityMatch(string attr, string val)
        {
            return new SimpleFilter(attr, EQUAL, val);
        }

        public static ISearchFilter EqualityMatch(string attr, byte[] bytes)
        {
            return new BinaryFilter(attr, EQUAL, bytes);
        }

        public static ISearchFilter ApproxMatch(string attr, string val)
        {
            return new SimpleFilter(attr, APPROX, val);
        }

        public static ISearchFilter GreaterOrEqual(string attr, string val)
        {
            return new SimpleFilter(attr, GREATER_OR_EQUAL, val);
        }

        public static ISearchFilter LessOrEqual(string attr, string val)
        {
            return new SimpleFilter(attr, LESS_OR_EQUAL, val);
        }

        public static ISearchFilter BitwiseAnd(string attr, string val)
        {
            return new SimpleFilter(attr, BITWISE_AND, val);
        }

        public static ISearchFilter BitwiseOr(string attr, string val)
        {
            return new SimpleFilter(attr, BITWISE_OR, val);
        }

        /// <summary>
        /// Builds the text directly so the asterisk stays a wildcard; the three-value SimpleFilter
        /// constructor would escape it.
        /// </summary>
        public static ISearchFilter Present(string attr)
        {
            string filter = string.Format("({0}={1})", attr, "*");
            return new SimpleFilter(filter);
        }

        /// <summary>
        /// The value is escaped before the wildcard is added. Example: StartsWith("cn", "a*b")
        /// gives (cn=a\2Ab*).
        /// </summary>
        public static ISearchFilter StartsWith(string attr, string startValue)
        {
            string val = EncodeFilterValue(startValue) + "*";
            return new SimpleFilter(string.Format("({0}{1}{2})", attr, EQUAL, val));
        }

        public static ISearchFilter EndsWith(string attr, string endValue)
        {
            string val = "*" + EncodeFilterValue(endValue);
            return new SimpleFilter(string.Format("({0}{1}{2})", attr, EQUAL, val));
        }

        public static ISearchFilter Contains(string attr, string containsValue)
        {
            string val = "*" + EncodeFilterValue(containsValue) + "*";
            return new SimpleFilter(string.Format("({0}{1}{2})", attr, EQUAL, val));
        }
        #endregion

        #region Helper
        /// <summary>
        /// Returns an empty string for null. Space, asterisk, backslash, slash, parentheses and NUL
        /// become a backslash followed by two uppercase hex digits, and all other characters,
        /// non-ASCII ones included, are copied as is. Example: "a (b)" gives a\20\28b\29.
        /// </summary>
        public static string EncodeFilterValue(string val)
        {
            StringBuilder builder = new StringBuilder();
            if (val != null)
            {
                foreach (char ch in val)
                {

                    // A value made only of spaces has every character escaped, so two spaces give
                    // \20\20.
                    if (val.Trim(new char[] { ' ' }).Length == 0)
                    {
                        builder.AppendFormat(@"\{0:X2}", (int)ch);
                        continue;
                    }

                    switch (ch)
                    {
                        case ' ':
                        case '*':
                        case '\\':
                        case (char)0x2F:
                        case (char)0x28: //These do not display correctly inside the vi editor.
                        case (char)0x29:
                        case '\0':

                            builder.AppendFormat(@"\{0:X2}", (int)ch);
                            continue;

                        default:
                            break;
                    }

                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }
        #endregion

        #region Inner classes
        /// <summary>
        /// The one-argument form takes complete filter text as is; the three-argument form adds the
        /// parentheses and escapes the value.
        /// </summary>
        public class SimpleFilter : ISearchFilter
        {
            private readonly string m_filter;

            public SimpleFilter(string filter)
            {
                m_filter = filter;
            }

            public SimpleFilter(string attr, string op, string val)
            {
                m_filter = string.Format("({0}{1}{2})", attr, op, EncodeFilterValue(val));
            }

            public string GetFilter()
            {
                return m_filter;
            }
        }

        public class BinaryFilter : ISearchFilter
        {
            private readonly string m_filter;

            /// <summary>
            /// Each byte becomes a backslash and two hex digits; for example, bytes 01 and AB give
            /// (attr=\01\AB), and an empty array gives (attr=).
            /// </summary>
            public BinaryFilter(string attr, string op, byte[] bytes)
            {
                StringBuilder builder = new StringBuilder();
                foreach (byte b in bytes)
                {
                    builder.AppendFormat(@"\{0:X2}", b);
                }

                m_filter = string.Format("({0}{1}{2})", attr, op, builder.ToString());
            }

            public string GetFilter()
            {
                return m_filter;
            }
        }

        public class CombineFilter : ISearchFilter
        {
            private readonly string m_filter;

            /// <summary>
            /// Concatenates the children's text inside one pair of parentheses after the operator,
            /// so Or over two children gives (| followed by both texts and a closing parenthesis.
            /// With no children the text stays null, and a child whose text is null adds nothing.
            /// </summary>
            public CombineFilter(string op, params ISearchFilter[] filters)
            {
                if (filters != null && filters.Length > 0)
                {
                    StringBuilder builder = new StringBuilder();
                    foreach (ISearchFilter filter in filters)
                    {
                        builder.Append(filter.GetFilter());
                    }

                    m_filter = string.Format("({0}{1})", op, builder);
                }
            }

            public string GetFilter()
            {
                return m_filter;
            }
        }
        #endregion
    }
}
