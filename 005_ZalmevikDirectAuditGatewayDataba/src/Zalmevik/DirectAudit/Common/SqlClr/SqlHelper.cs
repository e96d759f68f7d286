using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// SQL helper class.
    /// </summary>
    /// <example>
    /// Examples:
    /// <br/><br/>
    /// class definition<br/>
    /// [Table("DirectoryTrack")]<br/>
    /// public enum DirectoryTrackColumn<br/>
    /// {<br/>
    ///     [Column("Id", sqlDbType:SqlDbType.Int, primaryKey:true)]<br/>
    ///     Id,<br/>
    /// }<br/>
    /// <br/>
    /// ComputerId = SqlHelper.Build(DirectoryTrackColumn.Id);<br/>
    /// The return value is [DirectoryTrack].[Id].<br/>
    /// <br/>
    /// </example>
    public static class SqlHelper
    {
        /// <summary>
        /// Indicate it uses the context connection.
        /// </summary>
        public const string CONTEXT_CONNECTION = "context connection=true";

        /// <summary>
        /// Gets a value indicating whether ignore version check.
        /// </summary>
        /// <value><c>true</c> if [ignore version check]; otherwise, <c>false</c>.</value>
        public static bool IgnoreVersionCheck
        {
            get { return m_ignoreVersionCheck; }
        }

        /// <summary>
        /// Builds an SQL clause.
        /// </summary>
        /// <param name="values">The table, the table column or string etc, for example: ColumnAttribute, TableAttribute, string.</param>
        /// <returns>The SQL statement, For example, ColumnAttribute(User):value1, TableAttribute(User),value2, string.Empty, string(, return value is "User.value1 User value2").</returns>
        /// <example>
        /// Example:<br/>
        ///<code>
        /// ColumnAttribute(User):value1, TableAttribute(User),value2, string.Empty, string(, return value is "User.value1 User value2").
        /// </code>
        /// </example>
        public static string Build(params object[] values)
        {
            // Every emitted token is padded with a space on each side, so consecutive pieces never
            // fuse; the result therefore carries extra leading and trailing whitespace.
            StringBuilder builder = new StringBuilder();

            foreach (object value in values)
            {                
                if(value is Type)
                {
                    string theTableName = null;

                    // table
                    TableAttribute attribute = Attribute.GetCustomAttribute((Type)value, typeof(TableAttribute)) as TableAttribute;
                    if (attribute != null)
                    {
                        theTableName = attribute.Name;
                    }

                    // view
                    ViewAttribute viewAttribute = Attribute.GetCustomAttribute((Type)value, typeof(ViewAttribute)) as ViewAttribute;
                    // When a type carries both attributes the view name is checked second and so
                    // replaces the table name.
                    if (viewAttribute != null)
                    {
                        theTableName = viewAttribute.Name;
                    }

                    if (theTableName == null)
                    {
                        throw new Exception("The type should have either TableAttribute or ViewAttribute defined");
                    }

                    builder.Append(" [" + theTableName + "] ");
                }
                else if (value is string)
                {
                    // Strings are appended verbatim with no quoting or escaping, so they are SQL
                    // fragments rather than literal values.
                    builder.Append(" " + value + " ");
                }
                else if (value is Enum)
                {
                    Type type = value.GetType();

                    // variable
                    VariableAttribute variableAttribute = Attribute.GetCustomAttribute(type.GetField(value.ToString()), typeof(VariableAttribute)) as VariableAttribute;
                    if (variableAttribute != null)
                    {
                        builder.Append(" @" + value + " ");
                    }
                    else
                    {
                        // column
                        ColumnAttribute columnAttribute = Attribute.GetCustomAttribute(type.GetField(value.ToString()), typeof(ColumnAttribute)) as ColumnAttribute;
                        if (columnAttribute != null)
                        {
                            string tableName = null;

                            // table
                            TableAttribute attribute = Attribute.GetCustomAttribute(type, typeof(TableAttribute)) as TableAttribute;
                            if (attribute != null)
                            {
                                tableName = attribute.Name;
                            }

                            // view
                            ViewAttribute viewAttribute = Attribute.GetCustomAttribute(type, typeof(ViewAttribute)) as ViewAttribute;
                            // As with types, a view attribute on the enum type wins over a table
                            // attribute.
                            if (viewAttribute != null)
                            {
                                tableName = viewAttribute.Name;
                            }

                            if (tableName != null)
                            {
                                builder.Append(" [" + tableName + "].[" + value + "] ");
                            }
                            else
                            {
                                // A column enum whose type has neither attribute is emitted
                                // unqualified, for example " [Id] ".
                                builder.Append(" [" + value + "] ");
                            }
                        }
                        else
                        {                            
                            // property
                            PropertyAttribute parentPropertyAttribute = Attribute.GetCustomAttribute(type.GetField(value.ToString()), typeof(PropertyAttribute)) as PropertyAttribute;
                            if (parentPropertyAttribute != null)
                            {
                                builder.Append(" '" + value + "' ");
                            }
                            else
                            {
                                // With no known attribute the enum is appended as its underlying
                                // integer, with no surrounding spaces, so it runs into any
                                // neighbouring token unless that token brings its own spaces.
                                builder.Append(System.Convert.ChangeType(value, ((Enum)value).GetTypeCode()));
                            }
                        }
                    }
                }
                else if (value is Guid)
                {
                    builder.Append(" '" + value.ToString() + "' ");
                }
                else if (value is byte[])
                {
                    // Byte arrays become an unquoted binary literal such as 0x0AFF; an empty array
                    // gives just 0x.
                    builder.Append(" " + BytesToHexString((byte[])value) + " ");
                }                
                else if (value is int)
                {
                    builder.Append(" " + value.ToString() + " ");
                }
                else if (value is long)
                {
                    builder.Append(" " + value.ToString() + " ");
                }
                else if (value is DateTime)
                {
                    // Fractional seconds are dropped and no culture or time zone is applied: a
                    // value of 3:04:05.678 PM on the 9th of March becomes 'yyyy-03-09T15:04:05'
                    // with the year filled in.
                    builder.Append(" '" + ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "' ");
                }
                else
                {
                    // no such data type
                    throw new Exception("Failed to build SQL statement");
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Converts the specified expression.
        /// </summary>
        /// <param name="toType">To type.</param>
        /// <param name="expression">The expression.</param>
        /// <returns>the value after the specifed conversion</returns>
        public static string Convert(object toType, object expression)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("CONVERT(");

            // destination
            if (toType is Enum)
            {
                Type parentTypeData = toType.GetType();

                PropertyAttribute parentPropertyAttribute = Attribute.GetCustomAttribute(parentTypeData.GetField(toType.ToString()), typeof(PropertyAttribute)) as PropertyAttribute;
                if (parentPropertyAttribute != null)
                {                    
                    builder.Append(parentPropertyAttribute.Type);
                    
                    // A MaxLength of -1 is written as MAX, so a property of type nvarchar with -1
                    // yields CONVERT(nvarchar(MAX), ...).
                    if (parentPropertyAttribute.MaxLength != null)
                    {
                        builder.AppendFormat("({0})", parentPropertyAttribute.MaxLength == -1 ? "MAX" : parentPropertyAttribute.MaxLength.ToString());
                    }
                }
                else if (toType is SqlDbType)
                {                                
                    builder.Append(toType);
                }
                else
                {                    
                    throw new Exception("Failed to build SQL statement. Invalid type in Convert.");                    
                }
            }
            else
            {
                // should not get here
                throw new Exception("Failed to build SQL statement. Invalid type in Convert.");                            
            }

            builder.Append(",");

            // The expression goes through Build, so it accepts the same value kinds and keeps
            // Build's padding spaces.
            builder.Append(Build(expression));

            builder.Append(")");

            return builder.ToString();
        }

        /// <summary>
        /// Build the SQL list
        /// </summary>
        /// <param name="items">Column items.</param>
        /// <returns>The SQL string.</returns>
        /// <example>
        /// Examples:<br/>
        ///<code>
        /// ComputerListCommand.CommandText = SqlHelper.Build(TableAttribute.Of(typeof(ComputerTrack)), SqlHelper.List(ComputerTrackView.ComputerType, ComputerTrackView.NetworkName));
        /// The result is [ComputerTrack] ([ComputerType], [NetworkName]).
        /// </code></example>
        public static string List(params object[] items)
        {
            List<string> list = new List<string>();

            foreach (object item in items)
            {
                // Each item is built on its own, so List(a, b) gives " [T].[a] ,  [T].[b] " with
                // Build's spaces kept around each element.
                list.Add(SqlHelper.Build(item));
            }            
            
            return string.Join(", ", list.ToArray());
        }

        /// <summary>
        /// Bytes to hex string.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>hex string</returns>
        public static string BytesToHexString(byte[] data)
        {
            StringBuilder builder = new StringBuilder("0x");
            
            foreach (byte b in data)
            {                
                builder.Append(b.ToString("X2", CultureInfo.InvariantCulture.NumberFormat));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets the value from parameter.
        /// </summary>
        /// <typeparam name="TValue">The value type</typeparam>
        /// <param name="command">The sql command</param>
        /// <param name="variable">The variable</param>
        /// <param name="value">The value</param>
        public static void GetValue<TValue>(this SqlCommand command, Enum variable, ref TValue value)
        {
            GetValue<TValue>(command, variable, ref value, true);
        }

        /// <summary>
        /// Gets the value from parameter.
        /// </summary>
        /// <typeparam name="TValue">The value type</typeparam>
        /// <param name="command">The sql command</param>
        /// <param name="variable">The variable</param>
        /// <param name="value">The value</param>
        /// <param name="writeUnmaskTraceValue">If we should output the unmask trace value</param>
        /// <summary>
        /// With validateLength false the value is read whatever its length; the trace is masked.
        /// </summary>
        public static void GetValue<TValue>(this SqlCommand command, Enum variable, ref TValue value, bool writeUnmaskTraceValue = false, bool validateLength = true)
        {
            GetValue(command, variable, ref value, writeUnmaskTraceValue);
        }

        public static void GetValue<TValue>(this SqlCommand command, Enum variable, ref TValue value, bool writeUnmaskTraceValue)
        {
            // Parameter names follow the "@" plus enum name convention used by Build for
            // variables.
            SqlParameter parameter = command.Parameters["@" + variable.ToString()];
            // The CLR value is tried before the SqlTypes value; if neither matches TValue, value
            // keeps what the caller passed in and no error is raised.
            if (parameter.Value is TValue)
            {
                value = (TValue)parameter.Value;
            }
            else if (parameter.SqlValue is TValue)
            {
                value = (TValue)parameter.SqlValue;
            }

            // The traced value is masked when writeUnmaskTraceValue is false, so callers reading
            // sensitive outputs should pass false.
            SqlTrace.Trace(command.Connection, "{0} = {1}", "@" + variable.ToString(), writeUnmaskTraceValue ? value : (object)"****************");
        }

        /// <summary>
        /// define parameters column size based on attribute value
        /// </summary>
        /// <param name="parameters">the parameteres</param>
        /// <param name="variable">the variable</param>
        /// <param name="referenceColumn">the reference column</param>
        /// <returns>the updated parameters</returns>
        public static SqlParameter[] DefineReferenceTableColumn(this SqlParameter[] parameters, Enum variable, Enum referenceColumn)
        {
            if ((parameters != null) && (variable != null) && (referenceColumn != null))
            {
                FieldInfo fieldInfo = referenceColumn.GetType().GetField(referenceColumn.ToString());
                var attribute = (Attribute.GetCustomAttribute(fieldInfo, typeof(ColumnAttribute), false)) as ColumnAttribute;
                if (attribute != null)
                {
                    // Only a positive, bounded length is applied; null, zero, -1 for MAX and
                    // int.MaxValue leave the parameter size untouched.
                    if (attribute.MaxLength != null && attribute.MaxLength > 0 && attribute.MaxLength != int.MaxValue)
                    {
                        string parameterName = "@" + variable.ToString();                        
                        foreach (SqlParameter parameter in parameters)
                        {
                            // Names are compared case-sensitively and only the first matching
                            // parameter is sized.
                            if (parameter.ParameterName.Equals(parameterName))
                            {
                                parameter.Size = attribute.MaxLength.Value;
                                break;
                            }
                        }
                    }
                }
            }
            return parameters;
        }

        /// <summary>
        /// define parameters column size based on attribute value
        /// </summary>
        /// <param name="parameters">the parameteres</param>
        /// <param name="variable">the variable</param>
        /// <param name="referenceColumnMaxLength">the reference column</param>
        /// <returns>the updated parameters</returns>
        public static SqlParameter[] DefineReferenceTableColumn(this SqlParameter[] parameters, Enum variable, int referenceColumnMaxLength)
        {
            // The same length limits apply as in the attribute-based overload.
            if ((parameters != null) && (variable != null) && (referenceColumnMaxLength > 0) && (referenceColumnMaxLength != int.MaxValue))
            {                
                string parameterName = "@" + variable.ToString();                
                foreach (SqlParameter parameter in parameters)
                {
                    if (parameter.ParameterName.Equals(parameterName))
                    {
                        parameter.Size = referenceColumnMaxLength;
                        break;
                    }
                }
            }
            return parameters;
        }

        /// <summary>
        /// Creates a command
        /// </summary>
        /// <param name="sql">The SQL statement.</param>
        /// <returns>The SQL Command.</returns>
        public static SqlCommand CreateCommand(string sql)
        {
            return CreateCommand(null, sql);
        }

        /// <summary>
        /// Creates a command
        /// </summary>
        /// <param name="connection">The Sql connection.</param>
        /// <param name="sql">The Sql statement.</param>
        /// <returns>The SQL Command.</returns>
        public static SqlCommand CreateCommand(SqlConnection connection, string sql)
        {
            return CreateCommand(connection, sql, false);
        }

        /// <summary>
        /// Creates a command
        /// </summary>
        /// <param name="connection">The Sql connection.</param>
        /// <param name="sql">The Sql statement.</param>
        /// <param name="isDaStoredProcedure">
        /// Indicates if the "sql" argument is a DirectAudit Stored Procedure, which requires 
        /// the DA clientVerion parameter
        /// </param>
        /// <returns>The SQL Command.</returns>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
        public static SqlCommand CreateCommand(SqlConnection connection, string sql, bool isDaStoredProcedure)
        {
            SqlCommand command;

            if (connection != null)
            {
                command = connection.CreateCommand();
            }
            else
            {
                command = new SqlCommand();
            }

            command.CommandText = sql;
            // The timeout comes from the shared Settings instance, whose default is 0 until a
            // caller sets it.
            command.CommandTimeout = Settings.CommandTimeout;

            if (isDaStoredProcedure)
            {
                command.CommandType = CommandType.StoredProcedure;
                bool addClientVersionParam = true;
                foreach (string excluded in ClientVersionParameter.ExcludedStoredProcedures)
                {
                    // Exclusion is an exact, case-sensitive match on the procedure name, so a
                    // schema-qualified name is not excluded.
                    if (sql.Equals(excluded))
                    {
                        addClientVersionParam = false;
                        break;
                    }
                }

                if (addClientVersionParam)
                {
                    #region calculate client version
                    Version v;
                    SqlParameter parameter;
                    // Inside SQL Server the version is the embedded constant; outside, it comes
                    // from DatabaseVersion and may be blanked when the version check is ignored.
                    if (SqlContext.IsAvailable)
                    {
                        // Parsing through Version normalises the string and throws if the embedded
                        // constant is malformed.
                        v = new Version(GetDatabaseVersion());
                        parameter = new SqlParameter("@clientVersion", v.ToString());
                    }
                    else
                    {
                        v = DatabaseVersion.GetCurrentVersion();
                        parameter = new SqlParameter("@clientVersion", IgnoreVersionCheck ? string.Empty : v.ToString());
                    }
                    #endregion

                    SqlTrace.Trace(connection, "{0} = {1}", parameter.ParameterName, parameter.Value);
                    command.Parameters.Add(parameter);
                }
            }

            return command;
        }

        /// <summary>
        /// Determines whether [is context connection] [the specified connection].
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <returns>
        /// 	<c>true</c> if [is context connection] [the specified connection]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsContextConnection(SqlConnection connection)
        {
            // The connection string comparison ignores case, so "Context Connection=True" also
            // matches.
            return connection != null && string.Compare(connection.ConnectionString, CONTEXT_CONNECTION, true) == 0;
        }

        /// <summary>
        /// Gets the gateway database version. This method should only be called on database server.
        /// </summary>
        /// <returns>The gateway database version.</returns>
        public static string GetDatabaseVersion()
        {
            // Only the embedded constant is returned; nothing is read from the server.
            return EMBEDDED_DB_VERSION;
        }

        /// <summary>
        /// Settings
        /// </summary>
        public static readonly Settings Settings = new Settings();

        public static readonly string EMBEDDED_DB_VERSION = "19.135.0.0";

        /// <summary>
        /// The m_ignore version check
        /// </summary>
        private static readonly bool m_ignoreVersionCheck = false;

        /// <summary>
        /// Utility class for dealing with input argument in the form of a separated list of multiple string values.
        /// </summary>
        public static class MulitpleValueString
        {
            /// <summary>
            /// Values that themselves contain a comma cannot round-trip through this format.
            /// </summary>
            private const string MultipleValueSeparator = ",";
            
            private static readonly string[] MultipleValueSeparatorArray = new string[] { MultipleValueSeparator };
            private static readonly string[] EmptyStringArray = new string[0];

            /// <summary>
            /// Builds a single string list of multiple input string values for submission to/through ADO.Net.
            /// </summary>
            /// <param name="values">The list of input string values.</param>
            /// <returns>The combined single string in the form of a separated list of values or <c>null</c> if the input was <c>null</c>.</returns>
            public static string ConvertToInput(IList<string> values)
            {
                if (values == null)
                {
                    return null;
                }
                var stringArray = new string[values.Count];
                values.CopyTo(stringArray, 0);
                return string.Join(MultipleValueSeparator, stringArray);
            }

            /// <summary>
            /// Converts a combined single string in the form of a separated list of input string values after submission through ADO.Net.
            /// </summary>
            /// <param name="value">The combined value, usually received as an input, to convert.</param>
            /// <returns>The list of multiple string values.</returns>
            public static IList<string> ConvertFromInput(string value)
            {
                // Null and empty input both yield the shared empty array, never null.
                if (string.IsNullOrEmpty(value))
                {
                    return EmptyStringArray;
                }
                // Empty entries are dropped, so "a,,b" gives two values and "," gives none;
                // whitespace around values is kept.
                return value.Split(MultipleValueSeparatorArray, StringSplitOptions.RemoveEmptyEntries);
            }

            /// <summary>
            /// Builds the where IN clause with the proper multiple parameters, one for each individual value.
            /// </summary>
            /// <param name="format">The format sting for the containing where clause in which to include the IN clause in the form: "{0} IN (&lt;parameter list&gt;)".</param>
            /// <param name="columnName">Name of the input column to check for its value within the multiple input values.</param>
            /// <param name="values">The list of individual values to build the IN clause for.</param>
            /// <returns>The combined where clauses or an empty string if no multiple value string list was passed in.</returns>
            public static string BuildWhereInClause(string format, string columnName, IList<string> values)
            {
                if (values != null && values.Count > 0)
                {
                    int valueCount = values.Count;
                    var parameters = new string[valueCount];

                    for (int i = 0; i < valueCount; i++)
                    {
                        parameters[i] = GetParameterName(columnName, i);
                    }

                    // Names come from GetParameterName, so the same columnName and order must be
                    // passed to AddWhereInClauseParameters for the placeholders to bind.
                    string combinedIN = string.Format("{0} IN ({1})", columnName, string.Join(MultipleValueSeparator, parameters));
                    // The format must contain {0}; any other braces in it have to be escaped for
                    // string.Format.
                    return string.Format(format, combinedIN);
                }
                // An empty or null list produces no clause at all rather than an always-false IN
                // ().
                return string.Empty;
            }

            /// <summary>
            /// Adds the parameter list to an SQL Command for the an IN clause of the where clause.
            /// </summary>
            /// <param name="command">The command to add the additional parameters to.</param>
            /// <param name="columnName">Name of the input column to check for its value within the multiple input values.</param>
            /// <param name="values">The list of individual values to build the IN clause for.</param>
            public static void AddWhereInClauseParameters(SqlCommand command, string columnName, IList<string> values)
            {
                if (values != null && values.Count > 0)
                {
                    for (int i = 0, valueCount = values.Count; i < valueCount; i++)
                    {
                        // The index suffix makes each name unique within one column, for example
                        // @Name0 and @Name1; the same column twice on one command would clash.
                        command.Parameters.Add(new SqlParameter(GetParameterName(columnName, i), values[i]) { Direction = ParameterDirection.Input });
                    }
                }
            }

            private static string GetParameterName(string columnName, int index)
            {
                // The column name is used as given, so it must be a valid parameter identifier
                // with no brackets or spaces.
                return string.Format("@{0}{1}", columnName, index);
            }
        }
    }
}
 
namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Settings
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Gets or sets the trace handler.
        /// </summary>
        /// <value>The trace handler.</value>
        public Action<string> TraceHandler { get; set; }

        /// <summary>
        /// Gets or sets the command timeout.
        /// </summary>
        /// <value>
        /// The command timeout.
        /// </value>
        public int CommandTimeout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [report times].
        /// </summary>
        /// <value><c>true</c> if [report times]; otherwise, <c>false</c>.</value>
        public bool ReportTimes { get; set; }
    }
}
