#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Reflection;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Threading;

namespace Zalmevik.DirectAudit.Common.SqlClr
{
    [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
    public abstract class StoredProcedure<T, TInput, TOutput, TVariables>
        where TInput: struct
        where TOutput: struct
        where TVariables: struct
    {
        const int NO_PERMISSION_RUN_CLR_SP = 10314;
        const int TOO_MANY_ARGUMENTS_SPECIFIED = 8144;
        const int SHOULD_NO_PARAMETERS_OR_ARGUMENTS_SUPPLIED = 8146;

        /// <summary>
        /// Builds one parameter per mapped variable and checks that every constant in TVariables is
        /// mapped exactly once and to the side its VariableAttribute asks for (input unless marked
        /// Output).
        /// </summary>
        protected static SqlParameter[] Parameters(TInput input)
        {
            Dictionary<int, SqlParameter> parameters = new Dictionary<int,SqlParameter>();

            //Construct parameters for Input Struct
            foreach (FieldInfo field in typeof(TInput).GetFields(
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                InputMappingAttribute attr = Attribute.GetCustomAttribute(field,
                    typeof(InputMappingAttribute)) as InputMappingAttribute;
                if (attr == null)
                {
                    throw new Exception("Fields in Input struct should have InputMapping attribute mapped to the variables");
                }
                // Keys are the integer value of the variable, so two fields mapped to the same
                // variable are rejected whether they sit in the input or the output record.
                if (parameters.ContainsKey(attr.Variable))
                {
                    throw new Exception(string.Format("Variable '{0}' is already mapped by another field", (TVariables)(object)attr.Variable));
                }

                object value = typeof(TInput).InvokeMember(field.Name, BindingFlags.NonPublic | BindingFlags.Public |
                    BindingFlags.Instance | BindingFlags.GetField, null, input, null);

                // The parameter name comes from the enum member name of the variable, e.g. a
                // member named Id gives "@Id"; CreateCommand later replaces it with the method's
                // parameter name.
                parameters[attr.Variable] = new SqlParameter("@" + (TVariables)(object)attr.Variable, value);

                //nifty piece to handle nulls
                if (value == null)
                {
                    SetSqlDbTypeForNullValue(parameters[attr.Variable], field.FieldType);
                }
            }

            // Construct parameters for Output struct
            // It is allowed to have fewer number of outputs
            // defined, but not allowed to have more number of outputs defined
            foreach (FieldInfo field in typeof(TOutput).GetFields(
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                OutputMappingAttribute attr = Attribute.GetCustomAttribute(field,
                    typeof(OutputMappingAttribute)) as OutputMappingAttribute;
                if (attr != null)
                {
                    if (parameters.ContainsKey(attr.Variable))
                    {
                        throw new Exception(string.Format("Variable '{0}' is already mapped by another field", (TVariables)(object)attr.Variable));
                    }
                    SqlParameter param = new SqlParameter("@" +
                        (TVariables)(object)attr.Variable, attr.DbType, attr.Size);
                    param.Direction = ParameterDirection.Output;
                    parameters[attr.Variable] = param;
                }
            }

            // Validate all fields are defined in the Input and Output struct
            FieldInfo[] variables = typeof(TVariables).GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (FieldInfo variable in variables)
            {
                // Assumes TVariables is an enum with an int-sized underlying type; the raw
                // constant is unboxed directly to int.
                int key = (int)(variable.GetRawConstantValue());
                if (!parameters.ContainsKey(key))
                {
                    throw new Exception(string.Format("Variable '{0}' is not mapped", variable.Name));
                }
                SqlParameter param = parameters[key];
                VariableAttribute attr = Attribute.GetCustomAttribute(variable, typeof(VariableAttribute)) as VariableAttribute;
                bool isInput = true;
                // Variables without VariableAttribute default to input.
                if (attr != null && attr.Direction == Direction.Output)
                {
                    isInput = false;
                }
                if (isInput && param.Direction == ParameterDirection.Output)
                {
                    throw new Exception(string.Format("Variable '{0}' is mapped to Output struct.  It should be mapped to Input struct", variable.Name));
                }
                if (!isInput && param.Direction == ParameterDirection.Input)
                {
                    throw new Exception(string.Format("Variable '{0}' is mapped to Input struct.  It should be mapped to Output struct", variable.Name));
                }
            }

            // The order is whatever the dictionary yields, which in practice follows insertion:
            // input fields first, then output fields.
            List<SqlParameter> values = new List<SqlParameter>();
            foreach (SqlParameter parameter in parameters.Values)
            {
                values.Add(parameter);
            }

            return values.ToArray();
        }

        protected static SqlParameter InputParameter(string parameterName, Type valueType, object value)
        {
            SqlParameter parameter = new SqlParameter(parameterName, value);
            if (value == null)
            {
                SetSqlDbTypeForNullValue(parameter, valueType);
            }
            return parameter;
        }

        protected static SqlParameter OutputParameter(string parameterName, SqlDbType dbType, int size)
        {
            SqlParameter parameter = new SqlParameter(parameterName, dbType, size);
            parameter.Direction = ParameterDirection.Output;
            return parameter;
        }

        /// <summary>
        /// Creates the SQL statement by concatenating all the items passed to this method.
        /// </summary>
        /// <param name="values">
        /// An array of object. The items will be concatenated
        /// into a string in order and returns the concatenated result
        /// </param>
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
        /// The value is placed inside the quotes unchanged, so any quotes within it are not
        /// escaped.
        /// </summary>
        protected static string QuoteChar(string value)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "'{0}'", value);
        }

        protected static string QuoteCharUnicode(string value)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'{0}'", value);
        }

        protected static string DateTimeToBigInt(object expression)
        {
            // Converts a datetime to a tick count: days since the SQL datetime base times
            // 864000000000 ticks per day, plus 599266080000000000 ticks for the offset between
            // that base and the .NET tick epoch.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "CAST(CAST({0} AS FLOAT)*864000000000 + 599266080000000000 AS BIGINT)",
                Build(expression));
        }

        protected static string BigIntToDateTime(object expression)
        {
            return string.Format(
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 "CAST(CAST({0} - 599266080000000000 + 16670 AS FLOAT)/864000000000 AS DATETIME)",
                                 Build(expression));
        }

        /// <summary>
        /// Counts output fields with ColumnMappingAttribute, which is the number of result columns
        /// a row record expects.
        /// </summary>
        protected static int ColumnCount
        {
            get
            {
                int count = 0;
                foreach (FieldInfo field in typeof(TOutput).GetFields(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                {
                    ColumnMappingAttribute attr = Attribute.GetCustomAttribute(field,
                        typeof(ColumnMappingAttribute)) as ColumnMappingAttribute;
                    if (attr != null)
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        protected static string AllColumns
        {
            get
            {
                List<string> columns = new List<string>();
                foreach (FieldInfo field in typeof(TOutput).GetFields(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                {
                    ColumnMappingAttribute attr = Attribute.GetCustomAttribute(field,
                        typeof(ColumnMappingAttribute)) as ColumnMappingAttribute;
                    if (attr != null)
                    {
                        columns.Add(attr.Name);
                    }
                }
                return string.Join(", ", columns.ToArray());
            }
        }
        protected static string List(params object[] items)
        {
            return SqlHelper.List(items);
        }
        /// <summary>
        /// Only byte arrays and strings get a type change; other null values are written back
        /// unchanged.
        /// </summary>
        private static void SetSqlDbTypeForNullValue(SqlParameter parameter, Type valueType)
        {
            SqlDbType dbType = parameter.SqlDbType;
            int size = parameter.Size;
            object value = parameter.Value;
            if (value == null)
            {
                //for non primitive type, can't use genericity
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
        }

        private static TOutput CreateColumnOutput(SqlDataReader reader)
        {
            int columnCount = ColumnCount;
            object[] parameters = null;
            // When version checks are ignored, an older procedure may return fewer columns than
            // the output record maps, so the buffer is sized to what the reader actually returned;
            // e.g. 5 mapped columns and 4 returned gives a 4-slot buffer.
            if(SqlHelper.IgnoreVersionCheck && columnCount > reader.FieldCount)
            {
                parameters = new object[reader.FieldCount];
            }
            else 
            {
                parameters = new object[columnCount];
            }

            object value = new TOutput();
            int index = 0;

            foreach (FieldInfo field in typeof(TOutput).GetFields(
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                ColumnMappingAttribute attr = Attribute.GetCustomAttribute(field,
                    typeof(ColumnMappingAttribute)) as ColumnMappingAttribute;
                if (attr != null)
                {
                        // Columns are read by position in field declaration order, so the mapped
                        // fields must be declared in the same order as the procedure's result
                        // columns.
                        if(field.FieldType == typeof(SqlBytes))
                        {
                            parameters[index] = reader.GetSqlBytes(index);
                        }
                        else if(field.FieldType == typeof(SqlChars))
                        {
                            parameters[index] = reader.GetSqlChars(index);
                        }
                        else
                        {
                            parameters[index] = reader.GetValue(index);
                        }
                        
                        // paramerters list should have the equal number of parameters as the number of mapped columns
                        if (parameters.Length <= index)
                        {
                            throw new Exception("The number of parameters passed to CreateColumnOutput doesn't match with the number of columns mapped in Output struct");
                        }
                        typeof(TOutput).InvokeMember(field.Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetField,
                            null, value, new object[] { (parameters[index] == DBNull.Value) ? null : parameters[index] });
                        index++;

                        // When we are ignoring version check
                        // we need to stop processing early if read all columns with less columns returned
                        // becuase old SP doesn't have version parameter, so there is fewer columns being returned
                        if( SqlHelper.IgnoreVersionCheck && columnCount > reader.FieldCount && index == reader.FieldCount)
                        {
                            break;
                        }
                }
            }
            // paramerters list should have the equal number of parameters as the number of mapped columns
            if (parameters.Length != index)
            {
                throw new Exception("The number of parameters passed to CreateColumnOutput doesn't match with the number of columns mapped in Output struct");
            }

            return (TOutput)value;
        }

        protected static TOutput CreateVariableOutput(object[] variables)
        {
            object value = new TOutput();

            int index = 0;
            foreach (FieldInfo field in typeof(TOutput).GetFields(
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                OutputMappingAttribute attr = Attribute.GetCustomAttribute(field,
                    typeof(OutputMappingAttribute)) as OutputMappingAttribute;
                if (attr != null)
                {
                    // we just need to make sure the number of variables in this call equals to the # of variables in Output struct
                    // it is allowed to have more mapped output variables than the actual outpu variables
                    if (variables.Length <= index)
                    {
                        throw new Exception("The number of variables passed to CreateVariableOutput doesn't match with the number of variables mapped in Output struct");
                    }

                    object variable = variables[index++];
                    if (variable == DBNull.Value)
                    {
                        variable = null;
                    }
                    typeof(TOutput).InvokeMember(field.Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetField,
                        null, value, new object[] { variable });
                }
            }
            // Here we can check whether the total # of variables in this call equals to the # of variables in Output struct
            // because all the variables are suppose to be mapped explictly
            if (variables.Length != index)
            {
                throw new Exception("The number of variables passed to CreateVariableOutput doesn't match with the number of variables mapped in Output struct");
            }
            return (TOutput)value;
        }

        protected static SqlCommand CreateCommand(string sql)
        {
            return CreateCommand(null, sql);
        }

        protected static SqlCommand CreateCommand(SqlConnection connection, string sql)
        {
            return SqlHelper.CreateCommand(connection, sql);
        }

        protected static SqlCommand CreateCommand(SqlConnection connection, string sql, bool isDaStoredProcedure)
        {
            return SqlHelper.CreateCommand(connection, sql, isDaStoredProcedure);
        }

        protected static SqlCommand CreateCommand(SqlConnection connection, TInput input)
        {
            bool found = false;
            ParameterInfo[] parameters = null;

            // Find which method implements the stored procedure
            // 
            // We cannot rely on the name of the method to find it because 
            // in many cases we allow overloading of the same stored procedure
            // In such cases, differences between method overloads are encapsulated
            // into the Input and Output, while the actual name of the stored procedure remains the same.
            //
            foreach (MethodInfo method in typeof(T).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                StoredProcedureAttribute attr = Attribute.GetCustomAttribute(method,
                    typeof(StoredProcedureAttribute)) as StoredProcedureAttribute;
                if (attr != null)
                {
                    parameters = method.GetParameters();
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                throw new Exception("Unable to bind to the stored procedure implementation");
            }
            // If this class is a stored procedure, we can execute it using SqlHepler
            SqlCommand command = CreateCommand(connection, typeof(T).Name, true);

            SqlTrace.Trace(connection, command.CommandText);

            //client version parameter wasn't added in the first release
            bool hasClientVersionAsParameter = command.Parameters.Count > 0;

            SqlParameter[] current = Parameters(input);

            if (hasClientVersionAsParameter)
            {
                //should have clientVersion as first param
                if (parameters.Length == 0 || !(parameters[0].Name.Equals("clientVersion")))
                {
                    throw new Exception(string.Format("'{0}' parameter is missing in the stored procedure '{1}'", 
                        "clientVersion", typeof(T).Name));
                }
                if (parameters.Length != current.Length + 1)
                {
                    throw new Exception("Number of parameters defined in the stored procedure is not equal " +
                        "to the number of parameters defined in the Input class, or missing clientVersion parameter in the stored procedure.");
                }
            }
            // Verify, we have the same number of parameters as the method requires
            else if (parameters.Length != current.Length)
            {
                throw new Exception("Number of parameters defined in the stored procedure is not equal " +
                    "to the number of parameters defined in the Input class");
            }

            // We need to change the name of our parameter to the name of the parameter in the stored procedure
            // This is needed because we mix input and output parameters in the same struct, so the name in the struct
            // may not match the name in the method defintion.
            int parameterIndex = hasClientVersionAsParameter?1:0;
            for (int i = 0; i < current.Length; i++)
            {
                current[i].ParameterName = "@" + parameters[parameterIndex].Name;

                if (current[i].Direction != ParameterDirection.Output)
                {
                    // Only input values are traced, and fields marked MaskTraceValueAttribute
                    // appear masked.
                    SqlTrace.Trace(connection, "{0} = {1}", current[i].ParameterName, ToSqlString(GetTraceValue(current[i], typeof(TInput))));
                }
                parameterIndex++;
            }
            command.Parameters.AddRange(current);
            return command;
        }

        /// <summary>
        /// Byte arrays are shown as hex with a 0x prefix, e.g. {0x01, 0xAB} becomes "0x01AB".
        /// </summary>
        protected static string ToSqlString(object data)
        {
            //if data is null
            if(data == null)
            {
                return "NULL";
            }
            //if data is byte array, convert to hex stream
            if(data.GetType() == typeof(byte[]))
            {
                byte[] datain = (byte[])data;
                StringBuilder hex = new StringBuilder("0x");
                hex.Append(BitConverter.ToString(datain).Replace("-", ""));
                return hex.ToString();
            }
            //else just convert to string
            return data.ToString();
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(string connectionString, TInput input)
        {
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
            return Execute(connectionString, input, behavior, -1);
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(SqlConnection connection, TInput input, CommandBehavior behavior)
        {
            return Execute(connection, input, behavior, -1);
        }

        /// <summary>
        /// Execute the SqlCommand and Returns a list of Output.
        /// </summary>
        /// <param name="connectionString">SqlConnection is to get connected to the SQL Server</param>
        /// <param name="input">"TInput" is a pre-defined struct to pass data from CLR to SQL Server</param>
        /// <param name="behavior">CommandBehavior</param>
        /// <param name="commandTimeout">Timeout value to wait for the SqlCommand to complete</param>
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(string connectionString, TInput input, CommandBehavior behavior, int commandTimeout)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // opening connection may timeout
                try
                {
                    connection.Open();
                }
                catch (InvalidOperationException ex)
                {
                    throw new DbConnectionTimeoutException(ex.Message, ex);
                }

                var rows = Execute(connection, input, behavior, commandTimeout);

                foreach (var row in rows)
                {
                    yield return row;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static IEnumerable<TOutput> Execute(SqlConnection connection, TInput input, CommandBehavior behavior, int commandTimeout)
        {
            using (SqlCommand command = CreateCommand(connection, input))
            {
                SqlDataReader reader = null;
                try
                {
                    // A negative timeout leaves the command's own default in place; -1 is what the
                    // shorter overloads pass.
                    if (commandTimeout >= 0)
                    {
                        command.CommandTimeout = commandTimeout;
                    }

                    // The context for executing managed code is limited by SAFE permisson.  As such, when we call
                    // methods in classes within the SqlClr for which we require more permissions (such as EXTERNAL_ACCESS)
                    // the runtime will throw an exception (as we are using the SAFE context) to tell us not to run it.
                    // As long as the database concerned, specified with the AUTHORIZATION option (which can 
                    // be specified using our Create_CLR_Assembly procedure), is owned by a user whose SID matches that
                    // of the automatically created login account representing the assembly module (which is created regardless
                    // of its context), it should be able to run unrestricted and access the  net auth dll.  Unfortunately, 
                    // as we found during testing, this was not the case.  However, we can get around this by using 
                    // EXECUTE AS OWNER, which will essentially impersonate the owner of the database.  
                    //
                    // Microsoft does provide a stored procedure SQLCLR_SET_DB_TRUSTWORTHY which sets the dbo property
                    // of the database to TRUSTWORTHY.  However, calling it gave the same results as the above, we still
                    // got access denied.  Below is what Microsoft officially says:
                    //
                    // 'If the assembly performing the asynchronous work is set to UNSAFE, only Dispatcher and DataCollectionContext are allowed.'
                    // http://msdn2.microsoft.com/en-us/library/ms182363.aspx
                    //
                    try
                    {
                        reader = command.ExecuteReader(behavior);
                    }
                    catch (SqlException ex)
                    {
                        SqlParameter versionParameter = null;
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
                catch (SqlException e)
                {
                    if (e.Number == NO_PERMISSION_RUN_CLR_SP)
                    {
                        ResetTrustworthy(connection, e);

                        // retry...
                        try
                        {
                            reader = command.ExecuteReader(behavior);
                        }
                        catch (SqlException ex)
                        {
                            SqlTrace.Trace(connection, "Error - {0}", ex.ToString());
                            throw;
                        }
                    }
                    else
                    {
                        SqlTrace.Trace(connection, "Error - {0}", e.ToString());
                        throw;
                    }
                }

                int rowCount = 0;
                try
                {
                    do
                    {
                        while (reader.Read())
                        {
                            rowCount++;
                            // Rows are produced lazily, so the command, reader and any output
                            // parameters stay live until the caller finishes enumerating; output
                            // values are only read after every result set has been drained.
                            yield return CreateColumnOutput(reader);
                        }
                    } while (reader.NextResult());
                }
                finally
                {
                    // Cancel comes before Close so that closing does not wait for unread rows when
                    // the caller stops enumerating early; this finally block also runs when the
                    // enumerator is disposed mid-stream.
                    command.Cancel();
                    reader.Close();
                }

                SqlTrace.Trace(connection, "Number of rows returned: {0}", rowCount);

                //output, if any
                List<object> variables = new List<object>();
                foreach (SqlParameter parameter in command.Parameters)
                {
                    if (parameter.Direction == ParameterDirection.Output)
                    {
                        variables.Add(parameter.Value);
                        SqlTrace.Trace(connection, "Return {0} = {1}", parameter.ParameterName, ToSqlString(GetTraceValue(parameter, typeof(TOutput))));
                    }
                }
                if (variables.Count > 0)
                {
                    // The output-variable record is yielded after all row records, so a caller
                    // sees it as the final element only when the procedure has output parameters.
                    yield return CreateVariableOutput(variables.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns true only when version checks are ignored, the error is one of the two
        /// argument-count errors, and the command really has a client version parameter to remove.
        /// </summary>
        private static bool IgnoreVersionCheck(SqlCommand command, SqlException e, out SqlParameter versionParameter)
        {
            versionParameter = null;
            if (SqlHelper.IgnoreVersionCheck)
            {
                if (e.Number == TOO_MANY_ARGUMENTS_SPECIFIED ||
                    e.Number == SHOULD_NO_PARAMETERS_OR_ARGUMENTS_SUPPLIED)
                {
                    versionParameter = GetVersionParameter(command, e);
                }
            }
            return (versionParameter != null);
        }

        private static SqlParameter GetVersionParameter(SqlCommand command, SqlException e)
        {
            SqlParameter versionParameter = null;
            foreach (SqlParameter parameter in command.Parameters)
            {
                // Both forms of the name are checked, with and without '@'.
                if (parameter.ParameterName == "@clientVersion" ||
                    parameter.ParameterName == "clientVersion")
                {
                    versionParameter = parameter;
                    break;
                }
            }
            return versionParameter;
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static TOutput ExecuteNonQuery(string connectionString, TInput input)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // opening connection may timeout
                try
                {
                    connection.Open();
                }
                catch (InvalidOperationException ex)
                {
                    throw new DbConnectionTimeoutException(ex.Message, ex);
                }

                return ExecuteNonQuery(connection, input);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static TOutput ExecuteNonQuery(SqlConnection connection, TInput input)
        {
            // Timing covers building the command, any retries and reading the outputs; it is only
            // reported when ReportTimes is set.
            Stopwatch watch = Stopwatch.StartNew();
            using (SqlCommand command = CreateCommand(connection, input))
            {
                try
                {
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        SqlParameter versionParameter = null;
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
                catch (SqlException e)
                {
                    if (e.Number == NO_PERMISSION_RUN_CLR_SP)
                    {
                        ResetTrustworthy(connection, e);

                        // retry...
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (SqlException ex)
                        {
                            SqlTrace.Trace(connection, "Error - {0}", ex.ToString());
                            throw;
                        }
                    }
                    else
                    {
                        SqlTrace.Trace(connection, "Error - {0}", e.ToString());
                        throw;
                    }
                }

                //output, if any
                List<object> variables = new List<object>();
                foreach (SqlParameter parameter in command.Parameters)
                {
                    if (parameter.Direction == ParameterDirection.Output)
                    {
                        variables.Add(parameter.Value);
                        // The output value here is traced without ToSqlString, so byte arrays do
                        // not appear as hex.
                        SqlTrace.Trace(connection, "Return {0} = {1}", parameter.ParameterName, GetTraceValue(parameter, typeof(TOutput)));
                    }
                }
                if (SqlHelper.Settings.ReportTimes)
                {
                    SqlTrace.Trace(connection, "Elapsed time: {0}", watch.Elapsed);
                }
                // Always returns an output record, even when there are no output parameters; in
                // that case the mapping check still requires zero mapped output fields.
                return CreateVariableOutput(variables.ToArray());
            }
        }

        /// <summary>
        /// Runs the ResetTrustworthy procedure on the same connection; if it fails, that error is
        /// traced and rethrown, so the original call is not retried.
        /// </summary>
        private static void ResetTrustworthy(SqlConnection connection, SqlException e)
        {
            using (SqlCommand command = CreateCommand(connection, "EXEC ResetTrustworthy"))
            {
                try
                {
                    SqlTrace.Trace(connection, "Start resetting trustworthy because of error: {0}", e.Message);
                    command.ExecuteNonQuery();
                    SqlTrace.Trace(connection, "Reset trustworthy done.");
                }
                catch (SqlException ex)
                {
                    SqlTrace.Trace(connection, "Reset trustworthy failed.");
                    SqlTrace.Trace(connection, "Error - {0}", ex.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks up the field whose name matches the parameter name without its '@' and ignoring
        /// case; if nothing matches, the raw value is returned unmasked.
        /// </summary>
        protected static object GetTraceValue(SqlParameter parameter, Type referenceType)
        {
            object value = parameter.Value;
            FieldInfo[] fields = referenceType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (FieldInfo field in fields)
            {
                if (field.Name.Equals(
                    parameter.ParameterName.TrimStart('@'),
                    StringComparison.OrdinalIgnoreCase))
                {
                    MaskTraceValueAttribute attr = field == null ? null :
                        Attribute.GetCustomAttribute(field, typeof(MaskTraceValueAttribute)) as MaskTraceValueAttribute;
                    // Masked values are replaced by a fixed run of asterisks so their length
                    // reveals nothing.
                    value = (attr == null) ? parameter.Value : "****************";
                    break;
                }
            }
            return value;
        }

        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static string ConvertToInput(IList<string> values)
        {
            return SqlHelper.MulitpleValueString.ConvertToInput(values);
        }
    }
}
