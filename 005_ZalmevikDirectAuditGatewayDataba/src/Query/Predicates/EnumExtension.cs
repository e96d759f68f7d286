using System;
using Zalmevik.DirectAudit.Common.SqlClr;

using Microsoft.SqlServer.Server;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Static provides extensions to enum type
    /// </summary>
    internal static class EnumExtension
    {
        /// <summary>
        /// Tracing only happens inside SQL Server, through the context connection; outside it the
        /// message is silently dropped.
        /// </summary>
        private static void Trace(string message, Exception e)
        {
            if (SqlContext.IsAvailable)
            {
                // connect and log the exception
                using (var cn = new SqlConnection("context connection=true"))
                {
                    cn.Open();
                    SqlTrace.Trace(cn, "{0}\nReason: {1}", message, e.Message);
                }
            }
        }

        /// <summary>
        /// Parse the enum type given a string
        /// </summary>
        /// <param name="type">Enum type</param>
        /// <param name="value">The string to be parsed</param>
        /// <returns>The integer value of the enum</returns>
        public static int Parse(Type type, string value)
        {
            // Enum.Parse is case-sensitive here and also accepts numeric strings, so "3" parses
            // even when 3 is not a defined member.
            int result;

            // Try parsing it normally first
            try
            {
                // Parse the enum
                result = (int)Enum.Parse(type, value);
            }
            catch (OverflowException oe)
            {
                // An OverflowException means the number does not fit the enum's underlying type;
                // it is reported to the user the same way as an unknown name.
                Trace(string.Format("Unable to parse {0}", value), oe);

                string text = string.Format("invalid enum '{0}'", value);
                throw new AqlBadFormatException(new AqlBadFormatError(0, text));
            }
            catch (ArgumentException ae)
            {
                // ArgumentException covers an empty, whitespace-only or unknown name, and also a
                // type that is not an enum.
                Trace(string.Format("Unable to parse {0}", value), ae);

                string text = string.Format("invalid enum '{0}'", value);
                throw new AqlBadFormatException(new AqlBadFormatError(0, text));
            }

            return result;
        }

        /// <summary>
        /// Returns the member name for an integer value; Enum.GetName returns null for an undefined
        /// value instead of throwing, so callers can get null back.
        /// </summary>
        public static string GetName(Type type, int value)
        {
            string name;

            try
            {
                // Get the name of the enum value
                name = Enum.GetName(type, value);
            }
            catch (ArgumentException ae)
            {
                // This branch is reached only when the type is not an enum, since an undefined
                // value does not throw.
                Trace(string.Format("Unable to parse value {0}", value), ae);

                string text = string.Format("invalid enum value '{0}'", value);
                throw new AqlBadFormatException(new AqlBadFormatError(0, text));
            }

            return name;
        }
    }
}
