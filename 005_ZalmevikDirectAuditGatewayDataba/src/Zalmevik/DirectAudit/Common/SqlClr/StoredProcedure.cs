/*
 * Runs SQL Server stored procedures through a generic, reflection-driven base whose type arguments
 * describe the procedure (T), its input fields (TInput), its result columns and output variables
 * (TOutput) and an enum of its variables (TVariables). Parameters reads the mapping attributes on
 * TInput and TOutput, checks them against TVariables and builds SqlParameters. CreateCommand then
 * renames these by position after the parameters of T's StoredProcedure-marked method and names
 * the command after T. Execute and ExecuteNonQuery run that command, retry once on a
 * version-argument or permission error, and map rows and output variables back into TOutput
 * values. The remaining members build SQL text through SqlHelper, and all tracing goes through
 * SqlTrace with masked values; defining CODE_ANALYSIS keeps the SuppressMessage attributes
 * compiled in.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    /// <summary>
    /// Static-only base for one stored procedure: T supplies the procedure name and the method
    /// whose parameter names become SQL parameter names, while TInput, TOutput and TVariables must
    /// be structs so that reflection can create and fill them with new().
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
    public abstract class StoredProcedure<T, TInput, TOutput, TVariables>
        where TInput : struct
        where TOutput : struct
        where TVariables : struct
    {
        /// <summary>
        /// SqlException.Number values the execute paths react to: the first makes them call
        /// ResetTrustworthy and retry, the other two let IgnoreVersionCheck drop the clientVersion
        /// parameter and retry.
        /// </summary>
        const int NO_PERMISSION_RUN_CLR_SP = 10314;
        const int TOO_MANY_ARGUMENTS_SPECIFIED = 8144;
        const int SHOULD_NO_PARAMETERS_OR_ARGUMENTS_SUPPLIED = 8146;

        /// <summary>
        /// Builds one SqlParameter per TVariables member, then validates the set; throws a plain
        /// Exception on a missing attribute, a variable mapped twice, an unmapped enum member or a
        /// direction mismatch.
        /// </summary>
        protected static SqlParameter[] Parameters(TInput input)
        {
            // Keyed by the integer value of the TVariables member named in the attribute, so a key
            // collision means two fields claim the same variable.
            Dictionary<int, SqlParameter> map = new Dictionary<int, SqlParameter>();

            // Every TInput field, public or private, must carry InputMapping; unlike TOutput, no
            // unmarked field is tolerated.
            foreach (FieldInfo info in typeof(TInput).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                InputMappingAttribute attribute = Attribute.GetCustomAttribute(info, typeof(InputMappingAttribute)) as InputMappingAttribute;
                if (attribute == null)
                    throw new Exception("Fields in Input struct should have InputMapping attribute mapped to the variables");

                if (map.ContainsKey(attribute.Variable))
                    throw new Exception(string.Format("Variable '{0}' is already mapped by another field", (TVariables)(object)attribute.Variable));

                // Reads the field from the boxed input value; the struct itself is never modified.
                object value = typeof(TInput).InvokeMember(info.Name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField,
                    null, input, null);

                // The name is "@" plus the enum member name, e.g. a member Foo gives "@Foo";
                // CreateCommand later overwrites it with the matching method parameter name.
                map[attribute.Variable] = new SqlParameter("@" + (TVariables)(object)attribute.Variable, value);
                // A null value leaves the parameter without a usable type, so string and byte[]
                // fields get an explicit type and DBNull here.
                if (value == null)
                {
                    SetSqlDbTypeForNullValue(map[attribute.Variable], info.FieldType);
                }
            }

            // TOutput fields without OutputMapping are skipped, since they may instead be
            // ColumnMapping fields filled from result rows.
            foreach (FieldInfo info in typeof(TOutput).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                OutputMappingAttribute attribute = Attribute.GetCustomAttribute(info, typeof(OutputMappingAttribute)) as OutputMappingAttribute;
                if (attribute != null)
                {
                    if (map.ContainsKey(attribute.Variable))
                        throw new Exception(string.Format("Variable '{0}' is already mapped by another field", (TVariables)(object)attribute.Variable));

                    // Output parameters take their type and size from the attribute because no
                    // value exists yet to infer them from.
                    SqlParameter parameter = new SqlParameter("@" + (TVariables)(object)attribute.Variable, attribute.DbType, attribute.Size);
                    parameter.Direction = ParameterDirection.Output;
                    map[attribute.Variable] = parameter;
                }
            }

            // Cross-check in the other direction: each public static field of TVariables (its enum
            // members) must have been mapped by some field.
            FieldInfo[] variables = typeof(TVariables).GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (FieldInfo variable in variables)
            {
                // The raw constant is cast to int, so the enum's underlying values must be ints to
                // match the attribute keys.
                int index = (int)variable.GetRawConstantValue();
                if (!map.ContainsKey(index))
                    throw new Exception(string.Format("Variable '{0}' is not mapped", variable.Name));

                SqlParameter parameter = map[index];

                VariableAttribute referenceAttribute = Attribute.GetCustomAttribute(variable, typeof(VariableAttribute)) as VariableAttribute;
                // A member without a Variable attribute counts as input; only Direction.Output
                // makes it an output variable.
                bool isInput = true;
                if (referenceAttribute != null)
                {
                    if (referenceAttribute.Direction == Direction.Output)
                        isInput = false;
                }

                // An input member mapped by an OutputMapping field, or an output member mapped by
                // an InputMapping field, is rejected.
                if (isInput && parameter.Direction == ParameterDirection.Output)
                {
                    throw new Exception(string.Format("Variable '{0}' is mapped to Output struct.  It should be mapped to Input struct", variable.Name));
                }
                else if (!isInput && parameter.Direction == ParameterDirection.Input)
                {
                    throw new Exception(string.Format("Variable '{0}' is mapped to Input struct.  It should be mapped to Output struct", variable.Name));
                }
            }

            {
                // The enumeration order of map.Values is what CreateCommand pairs by position with
                // the procedure method's parameters.
                List<SqlParameter> collection = new List<SqlParameter>();
                foreach (SqlParameter parameter in map.Values)
                {
                    collection.Add(parameter);
                }
                return collection.ToArray();
            }
        }

        /// <summary>
        /// For procedures whose Input struct has no fields.
        /// </summary>
        protected static SqlParameter[] Parameters()
        {
            // new TInput() has all fields at their defaults, so any reference-typed field becomes
            // a null value handled by SetSqlDbTypeForNullValue.
            return Parameters(new TInput());
        }

        /// <summary>
        /// Same null handling as Parameters, for callers that build parameters by hand with an
        /// explicit value type.
        /// </summary>
        protected static SqlParameter InputParameter(string parameterName, Type valueType, object value)
        {
            SqlParameter parameter = new SqlParameter(parameterName, value);
            if (value == null)
            {
                SetSqlDbTypeForNullValue(parameter, valueType);
            }
            return parameter;
        }

        /// <summary>
        /// Size is passed straight to SqlParameter; the two-argument overload below uses 0.
        /// </summary>
        protected static SqlParameter OutputParameter(string parameterName, SqlDbType dbType, int size)
        {
            return new SqlParameter(parameterName, dbType, size) { Direction = ParameterDirection.Output };
        }

        protected static SqlParameter OutputParameter(string parameterName, SqlDbType dbType)
        {
            return OutputParameter(parameterName, dbType, 0);
        }

        /// <summary>
        /// SQL keywords for Build and ToSql.
        /// </summary>
        protected const string SELECT = "SELECT";
        protected const string FROM = "FROM";
        protected const string WHERE = "WHERE";
        protected const string AND = "AND";
        protected const string ORDER_BY = "ORDER BY";
        protected const string EQUALS = "=";
        /// <summary>
        /// Select, From and Where hold the same text as SELECT, FROM and WHERE, so either spelling
        /// yields identical SQL.
        /// </summary>
        protected const string Select = "SELECT";
        protected const string From = "FROM";
        protected const string Where = "WHERE";
        protected const string Set = "SET";
        protected const string Values = "VALUES";

        /// <summary>
        /// Build and ToSql both hand their arguments to SqlHelper.Build and return its result
        /// unchanged.
        /// </summary>
        protected static string Build(params object[] values)
        {
            string result = SqlHelper.Build(values);
            return result;
        }

        protected static string ToSql(params object[] values)
        {
             return SqlHelper.Build(values);
        }

        protected static string Convert(object type, object expression)
        {
            return SqlHelper.Convert(type, expression);
        }

        /// <summary>
        /// Wraps the value in single quotes as given, e.g. abc becomes 'abc'; QuoteCharUnicode adds
        /// the N prefix, giving N'abc'.
        /// </summary>
        protected static string QuoteChar(string value)
        {
            return string.Format(CultureInfo.InvariantCulture, "'{0}'", value);
        }

        protected static string QuoteCharUnicode(string value)
        {
            return string.Format(CultureInfo.InvariantCulture, "N'{0}'", value);
        }

        /// <summary>
        /// Produces SQL text only: the built expression is cast to FLOAT, scaled and offset by
        /// fixed constants and cast to BIGINT inside the statement.
        /// </summary>
        protected static string DateTimeToBigInt(object expression)
        {
            return string.Format(CultureInfo.InvariantCulture, "CAST(CAST({0} AS FLOAT)*864000000000 + 599266080000000000 AS BIGINT)",
                Build(expression));
        }

        /// <summary>
        /// Builds the SQL expression running the other way, from a BIGINT expression to DATETIME,
        /// using its own fixed constants.
        /// </summary>
        protected static string BigIntToDateTime(object expression)
        {
            return string.Format(CultureInfo.InvariantCulture, "CAST(CAST({0} - 599266080000000000 + 16670 AS FLOAT)/864000000000 AS DATETIME)",
                Build(expression));
        }

        /// <summary>
        /// Counts TOutput fields with ColumnMapping; CreateColumnOutput uses it to size its column
        /// buffer and to check how many fields it filled.
        /// </summary>
        protected static int ColumnCount
        {
            get
            {
                int count = 0;
                foreach (FieldInfo info in typeof(TOutput).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    ColumnMappingAttribute attribute = Attribute.GetCustomAttribute(info, typeof(ColumnMappingAttribute)) as ColumnMappingAttribute;
                    if (attribute != null)
                        count++;
                }
                return count;
            }
        }

        /**
         * Return string of all of the columns in the Output class' fields.  There
         * is a ColumnMapping attribute on some of these fields; the returned string
         * will only include those fields that have that attribute.
         */
        protected static string AllColumns
        {
            get
            {
                List<string> list = new List<string>();
                foreach (FieldInfo info in typeof(TOutput).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    ColumnMappingAttribute attribute = Attribute.GetCustomAttribute(info, typeof(ColumnMappingAttribute)) as ColumnMappingAttribute;
                    if (attribute != null)
                        list.Add(attribute.Name);
                }
                // For ColumnMapping names Id and Name the result is "Id, Name"; with no mapped
                // fields it is an empty string.
                return string.Join(", ", list.ToArray());
            }
        }

        protected static string List(params object[] items)
        {
            return SqlHelper.List(items);
        }

        /// <summary>
        /// Only a parameter whose Value is null is changed; string becomes VarChar and byte[]
        /// VarBinary, both with int.MaxValue size and DBNull, while other types get their current
        /// settings written back.
        /// </summary>
        private static void SetSqlDbTypeForNullValue(SqlParameter parameter, Type valueType)
        {
            SqlDbType dbType = parameter.SqlDbType;
            int size = parameter.Size;
            object value = parameter.Value;
#pragma warning disable IDE0019 // Use pattern matching
            if (value == null)
            {
                if (valueType == Type.GetType("System.Byte[]"))
                {
                    dbType = SqlDbType.VarBinary;
                    size = int.MaxValue;
                    value = DBNull.Value;
                }
                else if (valueType == typeof(string))
                {
                    dbType = SqlDbType.VarChar;
                    size = int.MaxValue;
                    value = DBNull.Value;
                }

                parameter.SqlDbType = dbType;
                parameter.Size = size;
                parameter.Value = value;
            }
#pragma warning restore IDE0019 // Use pattern matching
        }

        /// <summary>
        /// Fills one TOutput from the reader's current row by position: the n-th ColumnMapping
        /// field, in GetFields order, receives column n, so the field order must follow the
        /// result-set column order.
        /// </summary>
        private static TOutput CreateColumnOutput(SqlDataReader reader)
        {
            int definedColumnCount = ColumnCount;
            object[] columns = null;
            // When version checks are ignored and the reader returns fewer columns than mapped,
            // only that many fields are read, e.g. 5 mapped fields and 3 columns fill the first 3
            // and leave 2 at default.
            if (SqlHelper.IgnoreVersionCheck && definedColumnCount > reader.FieldCount)
            {
                columns = new object[reader.FieldCount];
            }
            else
            {
                columns = new object[definedColumnCount];
            }
            object output = new TOutput();

            // Counts mapped fields filled so far and doubles as the column ordinal to read.
            int readFields = 0;
            foreach (FieldInfo info in typeof(TOutput).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ColumnMappingAttribute attribute = Attribute.GetCustomAttribute(info, typeof(ColumnMappingAttribute)) as ColumnMappingAttribute;
                if (attribute != null)
                {
                    // SqlBytes and SqlChars fields are read with their typed getters; every other
                    // field takes the column value as an object.
                    if (info.FieldType == typeof(System.Data.SqlTypes.SqlBytes))
                    {
                        columns[readFields] = reader.GetSqlBytes(readFields);
                    }
                    else if (info.FieldType == typeof(System.Data.SqlTypes.SqlChars))
                    {
                        columns[readFields] = reader.GetSqlChars(readFields);
                    }
                    else
                    {
                        columns[readFields] = reader.GetValue(readFields);
                    }
                    if (columns.Length <= readFields)
                        throw new Exception("The number of parameters passed to CreateColumnOutput doesn't match with the number of columns mapped in Output struct");

                    // DBNull is stored as null, so a value-type field receives its default.
                    typeof(TOutput).InvokeMember(info.Name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField,
                        null, output, new object[] { columns[readFields] == DBNull.Value ? null : columns[readFields] });
                    readFields++;
                    // Stops once every available column is consumed in the shortened case, so the
                    // check below still matches the reduced buffer length.
                    if (SqlHelper.IgnoreVersionCheck && (definedColumnCount > reader.FieldCount) && (readFields == reader.FieldCount))
                    {
                        break;
                    }
                }
            }

            // Throws unless exactly as many fields were filled as the buffer expects.
            if (columns.Length != readFields)
                throw new Exception("The number of parameters passed to CreateColumnOutput doesn't match with the number of columns mapped in Output struct");

            return (TOutput)output;
        }

        /// <summary>
        /// Assigns values in order to the OutputMapping fields of a new TOutput, turning DBNull
        /// into null; the count must match exactly, e.g. 2 fields with 3 values throws after the
        /// loop, and 3 fields with 2 values throws inside it.
        /// </summary>
        protected static TOutput CreateVariableOutput(object[] variables)
        {
            object output = new TOutput();

            int variable = 0;
            foreach (FieldInfo info in typeof(TOutput).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                OutputMappingAttribute attribute = Attribute.GetCustomAttribute(info, typeof(OutputMappingAttribute)) as OutputMappingAttribute;
                if (attribute != null)
                {
                    if (variables.Length <= variable) 
                        throw new Exception("The number of variables passed to CreateVariableOutput doesn't match with the number of variables mapped in Output struct");

                    object value = variables[variable++];
                    if (value == DBNull.Value) value = null;

                    typeof(TOutput).InvokeMember(info.Name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField,
                        null, output, new object[] { value });
                }
            }

            if (variables.Length != variable)
                throw new Exception("The number of variables passed to CreateVariableOutput doesn't match with the number of variables mapped in Output struct");

            return (TOutput)output;
        }

        /// <summary>
        /// Passes a null connection to SqlHelper.CreateCommand and keeps whatever command it
        /// returns.
        /// </summary>
        protected static SqlCommand CreateCommand(string sql)
        {
            return CreateCommand((SqlConnection)null, sql);
        }

        protected static SqlCommand CreateCommand(SqlConnection connection, string sql)
        {
            return SqlHelper.CreateCommand(connection, sql);
        }

        protected static SqlCommand CreateCommand(SqlConnection connection, string sql, bool isDaStoredProcedure)
        {
            return SqlHelper.CreateCommand(connection, sql, isDaStoredProcedure);
        }

        /// <summary>
        /// Turns TInput into a ready command: finds T's procedure method, creates the command named
        /// after T, builds parameters with Parameters and renames them to the method's parameter
        /// names.
        /// </summary>
        protected static SqlCommand CreateCommand(SqlConnection connection, TInput input)
        {
            bool found = false;
            ParameterInfo[] methodParameters = null;
            // Takes the first public static method of T marked StoredProcedure; if there is none,
            // the command cannot be bound and an Exception is thrown.
            foreach (MethodInfo info in typeof(T).GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                StoredProcedureAttribute attribute = Attribute.GetCustomAttribute(info, typeof(StoredProcedureAttribute)) as StoredProcedureAttribute;
                if (attribute != null)
                {
                    methodParameters = info.GetParameters();
                    found = true;
                    break;
                }
            }
            if (!found)
                throw new Exception("Unable to bind to the stored procedure implementation");

            // If the returned command already holds parameters, that is taken as a clientVersion
            // parameter supplied by SqlHelper, and the method is expected to declare it first.
            SqlCommand command = CreateCommand(connection, typeof(T).Name, true);
            SqlTrace.Trace(connection, command.CommandText);
            bool hasClientVersion = (command.Parameters.Count > 0);
            SqlParameter[] parameters = Parameters(input);
            if (hasClientVersion)
            {
                if ((methodParameters.Length == 0) || (!methodParameters[0].Name.Equals("clientVersion")))
                    new Exception(string.Format("'{0}' parameter is missing in the stored procedure '{1}'", "clientVersion", typeof(T).Name));

                // With clientVersion the method needs one parameter more than TInput maps, e.g.
                // (clientVersion, a, b) for two mapped fields; without it the counts must be
                // equal.
                if (methodParameters.Length != parameters.Length + 1)
                {
                    throw new Exception("Number of parameters defined in the stored procedure is not equal to the number of parameters defined in the Input class, or missing clientVersion parameter in the stored procedure.");
                }
            }
            else if (methodParameters.Length != parameters.Length)
                throw new Exception("Number of parameters defined in the stored procedure is not equal to the number of parameters defined in the Input class");

            // The offset skips the method's first parameter when clientVersion is present, e.g.
            // generated parameters p0 and p1 become @a and @b.
            int offset = (hasClientVersion) ? 1 : 0;
            for (int i = 0; i < parameters.Length; i++, offset++)
            {
                parameters[i].ParameterName = "@" + methodParameters[offset].Name;
                if (parameters[i].Direction != ParameterDirection.Output)
                {
                    // Only values going to the server are traced here, masked by GetTraceValue and
                    // formatted by ToSqlString; output parameters are traced after execution.
                    SqlTrace.Trace(connection, "{0} = {1}", parameters[i].ParameterName, ToSqlString(GetTraceValue(parameters[i], typeof(TInput))));
                }
            }
            command.Parameters.AddRange(parameters);
            return command;
        }

        /// <summary>
        /// Formats a value for trace text: null becomes NULL, a byte array becomes hex with a 0x
        /// prefix, e.g. {0x0A, 0xFF} gives 0x0AFF, and anything else uses ToString.
        /// </summary>
        protected static string ToSqlString(object data)
        {
            if (data == null)
                return "NULL";
            if (data.GetType() == typeof(byte[]))
            {
                byte[] bytes = (byte[])data;
                StringBuilder builder = new StringBuilder("0x");
                builder.Append(BitConverter.ToString(bytes).Replace("-", ""));
                return builder.ToString();
            }
            else
                return data.ToString();
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(string connectionString, TInput input)
        {
            // A timeout of -1 means the command keeps its default CommandTimeout, because only
            // values of zero or more are applied.
            return Execute(connectionString, input, CommandBehavior.Default, -1);
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(SqlConnection connection, TInput input)
        {
            return Execute(connection, input, CommandBehavior.Default, -1);
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(string connectionString, TInput input, CommandBehavior behavior)
        {
            return Execute(connectionString, input, behavior ,-1);
        }
        
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(SqlConnection connection, TInput input, CommandBehavior behavior)
        {
            return Execute(connection, input, behavior, -1);
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(string connectionString, TInput input, CommandBehavior behavior, int commandTimeout)
        {
            // As an iterator, this opens the connection only when enumeration starts and keeps it
            // open until enumeration ends or the enumerator is disposed.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    connection.Open();
                }
                catch (System.InvalidOperationException ex)
                {
                    // An InvalidOperationException from Open is rethrown as
                    // DbConnectionTimeoutException with the original as inner exception.
                    throw new DbConnectionTimeoutException(ex.Message, ex);
                }

                foreach (TOutput output in Execute(connection, input, behavior, commandTimeout))
                {
                    yield return output;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(SqlConnection connection, TInput input, CommandBehavior behavior, int commandTimeout)
        {
            // Yields one TOutput per row across all result sets, then, if the command has output
            // parameters, one extra TOutput built from their values.
            using (SqlCommand command = CreateCommand(connection, input))
            {
                if (commandTimeout >= 0)
                {
                    command.CommandTimeout = commandTimeout;
                }
                SqlDataReader reader;
                // The inner catch may drop clientVersion and retry once; an error from the first
                // attempt, a rethrow or an error from that retry all reach the outer catch.
                try
                {
                    try
                    {
                        reader = command.ExecuteReader(behavior);
                    }
                    catch (SqlException ex)
                    {
                        SqlParameter versionParameter;
                        if (IgnoreVersionCheck(command, ex, out versionParameter))
                        {
                            command.Parameters.Remove(versionParameter);
                            reader = command.ExecuteReader(behavior);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // Only the permission error gets the trustworthy reset and one more attempt;
                    // any other SqlException is traced and rethrown.
                    if (ex.Number == NO_PERMISSION_RUN_CLR_SP)
                    {
                        ResetTrustworthy(connection, ex);
                        try
                        {
                            reader = command.ExecuteReader(behavior);
                        }
                        catch (SqlException exception)
                        {
                            SqlTrace.Trace(connection, "Error - {0}", exception.ToString());
                            throw;
                        }
                    }
                    else
                    {
                        SqlTrace.Trace(connection, "Error - {0}", ex.ToString());
                        throw;
                    }
                }

                int count = 0;

                try
                {
                    do
                    {
                        // Each call to Read advances to the next row and NextResult moves on to
                        // the following result set, so rows from every set are yielded in order.
                        while (reader.Read())
                        {
                            count++;
                            yield return CreateColumnOutput(reader);
                        }
                    } while (reader.NextResult());
                }
                finally
                {
                    /*
                     * Calling Cancel here to allow the connection being reused by other commands.
                     */
                    command.Cancel();
                    // Output parameter values can be read only after the reader is closed, so this
                    // must happen before they are collected below.
                    reader.Close();
                }

                SqlTrace.Trace(connection, "Number of rows returned: {0}", count);
                // Output values are gathered in command.Parameters order, which must match the
                // OutputMapping field order that CreateVariableOutput expects.
                List<object> collection = new List<object>();
                foreach (SqlParameter parameter in command.Parameters)
                {
                    if (parameter.Direction == ParameterDirection.Output)
                    {
                        collection.Add(parameter.Value);
                        SqlTrace.Trace(connection, "Return {0} = {1}", parameter.ParameterName, ToSqlString(GetTraceValue(parameter, typeof(TOutput))));
                    }
                }

                // With no output parameters, no trailing item is yielded and callers receive only
                // the row items.
                if (collection.Count > 0)
                    yield return CreateVariableOutput(collection.ToArray());
            }
        }

        /// <summary>
        /// True only when SqlHelper.IgnoreVersionCheck is set, the error is one of the two
        /// argument-count errors and the command has a clientVersion parameter, which is returned
        /// through versionParameter.
        /// </summary>
        private static bool IgnoreVersionCheck(SqlCommand command, SqlException exception, out SqlParameter versionParameter)
        {
            versionParameter = null;
            if (SqlHelper.IgnoreVersionCheck)
            {
                if ((exception.Number == TOO_MANY_ARGUMENTS_SPECIFIED) || (exception.Number == SHOULD_NO_PARAMETERS_OR_ARGUMENTS_SUPPLIED))
                {
                    versionParameter = GetVersionParameter(command, exception);
                }
            }
            return (versionParameter != null);
        }

        private static SqlParameter GetVersionParameter(SqlCommand command, SqlException exception)
        {
            SqlParameter parameter = null;
            foreach (SqlParameter p in command.Parameters)
            {
                // Matches the name with or without the leading @, returning the first match or
                // null.
                if ((p.ParameterName == "@clientVersion") || p.ParameterName == "clientVersion")
                {
                    parameter = p;
                    break;
                }
            }
            return parameter;
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static TOutput ExecuteNonQuery(string connectionString, TInput input)
        {
            // Opens its own connection, mapping an Open failure as Execute does, and disposes the
            // connection when the call returns.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    connection.Open();
                }
                catch (System.InvalidOperationException ex)
                {
                    throw new DbConnectionTimeoutException(ex.Message, ex);
                }
                return ExecuteNonQuery(connection, input);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static TOutput ExecuteNonQuery(SqlConnection connection, TInput input)
        {
            // The stopwatch spans command creation, all retries and output collection; its time is
            // traced only when Settings.ReportTimes is on.
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            using (SqlCommand command = CreateCommand(connection, input))
            {
                try
                {
                    try
                    {
                        // Uses the same retry sequence as Execute: drop clientVersion on an
                        // argument-count error, then reset trustworthy on a permission error.
                        command.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        SqlParameter versionParameter;
                        if (IgnoreVersionCheck(command, ex, out versionParameter))
                        {
                            command.Parameters.Remove(versionParameter);
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    if (ex.Number == NO_PERMISSION_RUN_CLR_SP)
                    {
                        ResetTrustworthy(connection, ex);
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (SqlException exception)
                        {
                            SqlTrace.Trace(connection, "Error - {0}", exception.ToString());
                            throw;
                        }
                    }
                    else
                    {
                        SqlTrace.Trace(connection, "Error - {0}", ex.ToString());
                        throw;
                    }
                }
                // Output values are traced as GetTraceValue returns them, without ToSqlString
                // formatting.
                List<object> collection = new List<object>();
                foreach (SqlParameter parameter in command.Parameters)
                {
                    if (parameter.Direction == ParameterDirection.Output)
                    {
                        collection.Add(parameter.Value);
                        SqlTrace.Trace(connection, "Return {0} = {1}", parameter.ParameterName, GetTraceValue(parameter, typeof(TOutput)));
                    }
                }

                if (SqlHelper.Settings.ReportTimes)
                {
                    SqlTrace.Trace(connection, "Elapsed time: {0}", stopwatch.Elapsed);
                }
                // With no OutputMapping fields and no output parameters, this returns a default
                // TOutput.
                return CreateVariableOutput(collection.ToArray());
            }
        }

        /// <summary>
        /// Runs EXEC ResetTrustworthy on the caller's connection; a failure is traced and rethrown,
        /// so the caller never makes its retry.
        /// </summary>
        private static void ResetTrustworthy(SqlConnection connection, SqlException e)
        {
            using (SqlCommand resetTrustworthy = CreateCommand(connection, "EXEC ResetTrustworthy"))
            {
                try
                {
                    SqlTrace.Trace(connection, "Start resetting trustworthy because of error: {0}", e.Message);
                    resetTrustworthy.ExecuteNonQuery();
                    SqlTrace.Trace(connection, "Reset trustworthy done.");
                }
                catch (SqlException exception)
                {
                    SqlTrace.Trace(connection, "Reset trustworthy failed.");
                    SqlTrace.Trace(connection, "Error - {0}", exception.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks for a field of referenceType whose name equals the parameter name without @,
        /// ignoring case; a MaskTraceValue field yields asterisks, and no match or an unmarked
        /// field yields the real value.
        /// </summary>
        protected static object GetTraceValue(SqlParameter parameter, Type referenceType)
        {
            object value = parameter.Value;
            foreach (FieldInfo info in referenceType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (info.Name.Equals(parameter.ParameterName.TrimStart(new char[] { '@' }), StringComparison.OrdinalIgnoreCase))
                {
                    bool output = true;
                    MaskTraceValueAttribute attribute = (info == null) ? null : Attribute.GetCustomAttribute(info, typeof(MaskTraceValueAttribute)) as MaskTraceValueAttribute;
                    output = (attribute == null);
                    value = output ? parameter.Value : "****************";
                    break;
                }
            }
            return value;
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static string ConvertToInput(IList<string> values)
        {
            // Passes the list to SqlHelper.MulitpleValueString.ConvertToInput and returns its
            // string as it is.
            return SqlHelper.MulitpleValueString.ConvertToInput(values);
        }
    }
}
