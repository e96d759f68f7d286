/*
 * Builds LDAP search filter strings from schema attribute and class types. The static factories
 * create a SimpleSearchFilter for a single comparison, or a CombinationFilter that joins other
 * filters, and each one computes its text once in its constructor. Attribute and class names come
 * from the hardcoded schema lookups, and ToString returns the finished text.
 */
using System;
using Zalmevik.SolraFen.Util.Properties;

namespace Zalmevik.SolraFen.Util.DirectoryServices
{
    /// <summary>
    /// (exists=&lt;value&gt;)
    /// (class=user)
    /// (member=user)
    /// (&amp;(a = 1)(b = 2)(member=user))
    /// </summary>
    public abstract class SearchFilter
    {
        /// <summary>
        /// Each subclass returns the string it built at construction into a readonly field, so a
        /// filter's text does not change after creation.
        /// </summary>
        protected abstract string Filter { get; }

        public static SearchFilter EqualityMatch(
            SchemaAttribute.AttributeType attribute, string value)
        {
            return new SimpleSearchFilter(attribute,
                SimpleSearchFilter.Operation.Equals, value);
        }

        /// <summary>
        /// The bit is written as a decimal number. For example, bit 2 gives the value "2" after the
        /// attribute name and the bitwise operator.
        /// </summary>
        public static SearchFilter BitwiseAnd(
            SchemaAttribute.AttributeType attribute, uint bit)
        {
            return new SimpleSearchFilter(attribute,
                SimpleSearchFilter.Operation.BitwiseAnd, bit.ToString());
        }

        public static SearchFilter IsSchemaClass(SchemaClass.ClassType classType)
        {
            // A class is matched by an equality test on the objectCategory attribute against the
            // class name from the hardcoded schema.
            SchemaClass c = SchemaClass.HardcodedSchemaClass.Get(classType);
            return EqualityMatch(SchemaAttribute.AttributeType.ObjectCategory,
                c.Name);
        }

        /// <summary>
        /// With no arguments the result is an empty filter string rather than "(&amp;)". A null
        /// array or a null element throws when the combination is built.
        /// </summary>
        public static SearchFilter And(params SearchFilter[] conditions)
        {
            return new CombinationFilter(CombinationFilter.Operation.And,
                conditions);
        }

        public override string ToString()
        {
            return Filter;
        }

        private class SimpleSearchFilter : SearchFilter
        {
            public enum Operation { Equals, BitwiseAnd, GreaterThan, LessThan }

            private readonly string m_filter;

            public SimpleSearchFilter(SchemaAttribute.AttributeType attribute,
                Operation op, string value)
            {
                // The operator text goes between the attribute's schema name and the escaped
                // value. An operation without a case throws NotImplementedException.
                string name =
                    SchemaAttribute.HardcodedSchemaAttribute.Get(attribute).Name;
                string opString;
                switch (op)
                {
                    case Operation.Equals: opString = "="; break;
                    case Operation.BitwiseAnd: opString = ":1.2.840.113556.1.4.803:="; break;
                    case Operation.GreaterThan: opString = ">"; break;
                    case Operation.LessThan: opString = "<"; break;
                    default: throw new NotImplementedException(
                        Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
                }

                // The value is escaped, so characters such as parentheses or asterisks in it are
                // matched literally; for example, Equals on "cn" with "bob" yields "(cn=bob)".
                m_filter = String.Format("({0}{1}{2})", name, opString, EscapeValue(value));
            }

            /// <summary>
            /// Each special character is replaced by a backslash and its two hex digits, so "a*(b)"
            /// becomes "a\2a\28b\29", and other characters pass through. Null stays null, which
            /// String.Format writes as nothing, giving for example "(cn=)".
            /// </summary>
            private static string EscapeValue(string value)
            {
                if (value == null)
                {
                    return null;
                }
                System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
                foreach (char ch in value)
                {
                    switch (ch)
                    {
                        case '\\': sb.Append(@"\5c"); break;
                        case '*': sb.Append(@"\2a"); break;
                        case '(': sb.Append(@"\28"); break;
                        case ')': sb.Append(@"\29"); break;
                        case '\0': sb.Append(@"\00"); break;
                        default: sb.Append(ch); break;
                    }
                }
                return sb.ToString();
            }

            protected sealed override string Filter
            {
                get { return m_filter; }
            }
        }

        private class CombinationFilter : SearchFilter
        {
            public enum Operation { And, Or }

            private readonly string m_filter;

            public CombinationFilter(Operation op, SearchFilter[] filters)
            {
                // Child filters are joined in argument order, and each one already carries its own
                // parentheses.
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                foreach (SearchFilter filter in filters)
                {
                    builder.Append(filter.Filter);
                }

                string opString;
                switch (op)
                {
                    case Operation.And: opString = @"&"; break;
                    case Operation.Or: opString = @"|"; break;
                    default: throw new NotImplementedException(
                        Resources.ERROR_NOT_IMPLEMENTED_EXCEPTION);
                }

                // No children, or only empty children, give String.Empty instead of a bare
                // operator, so nesting such a filter adds nothing. Otherwise, And over "(a=1)" and
                // "(b=2)" gives "(&(a=1)(b=2))".
                if (builder.Length == 0)
                {
                    m_filter = String.Empty;
                }
                else
                {
                    m_filter = String.Format("({0}{1})", opString, builder.ToString());
                }
            }

            protected sealed override string Filter
            {
                get { return m_filter; }
            }
        }
    }
}
