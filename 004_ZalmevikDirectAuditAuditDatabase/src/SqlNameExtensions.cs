using System;

namespace Zalmevik.DirectAudit.AuditDatabase
{
    using Common.SqlClr;

    /// <summary>
    /// Names of table columns and procedure variables as they are written in SQL text.
    /// </summary>
    public static class SqlNameExtensions
    {
        /// <summary>
        /// A column of a [Table] enum as [Table].[Column].
        /// </summary>
        public static string ColumnName(this Enum column)
        {
            return SqlHelper.Build(column).Trim();
        }

        /// <summary>
        /// A Variables member as its parameter, @Name.
        /// </summary>
        public static string ArgumentName(this Enum variable)
        {
            return "@" + variable;
        }
    }
}
