/*
 * Runs an AQL query as a SQL CLR stored procedure and streams the matching rows to the caller as
 * one result set. The procedure checks the caller's permission and looks up the audit store
 * database and audit store. It then parses the statement into target types and runs each type's
 * SQL against the audit store database. Every row is copied into one shared SqlDataRecord whose
 * shape comes from the query's output columns, and rows that don't come from a group factory are
 * de-duplicated by key across all target types. Execute is the client side: it calls the procedure
 * by name and turns each returned row into an Output keyed by column enum.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System.Reflection;
using Zalmevik.DirectAudit.GatewayDatabase.Query;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Holds the QueryRun stored procedure, the helpers that map columns between the AQL query, the
    /// target type readers and the outgoing record, the client-side Execute wrapper and the Output
    /// row type.
    /// </summary>
    [ContainsStoredProcedure]
    public static class QueryRun
    {
        #region CreateDataRecord
        /// <summary>
        /// Builds the one record shape shared by every target type, in the order of the query's
        /// output columns. Columns whose enum member has no ColumnAttribute are left out, so a
        /// record ordinal can differ from the output-column index. With output columns [A, B, C]
        /// where only B lacks the attribute, ordinals become A→0 and C→1.
        /// </summary>
        private static SqlDataRecord CreateDataRecord(AqlCommand aqlQuery, out Dictionary<Enum, int> ordinals)
        {
            ordinals = new Dictionary<Enum, int>();

            List<SqlMetaData> metadata = new List<SqlMetaData>();
            int ordinal = 0;

            Enum[] outputColumns = aqlQuery.GetOutputColumns();
            foreach (Enum column in outputColumns)
            {
                // Reads the attribute from the enum member's field, looked up by name, so each
                // output column must be a named member of its enum type.
                FieldInfo info = column.GetType().GetField(column.ToString());
                Common.SqlClr.ColumnAttribute columAttribute = Attribute.GetCustomAttribute(info, typeof(Common.SqlClr.ColumnAttribute)) as Common.SqlClr.ColumnAttribute;
                if (columAttribute != null)
                {
                    // The length-taking SqlMetaData constructor is used only when the attribute
                    // gives a MaxLength; otherwise only the name and type are passed.
                    metadata.Add(columAttribute.MaxLength == null
                        ? new SqlMetaData(SqlHelper.Build(column).Trim(), columAttribute.Type)
                        : new SqlMetaData(SqlHelper.Build(column).Trim(), columAttribute.Type, columAttribute.MaxLength.Value));

                    // Counts only the columns that got metadata, so the ordinals stay aligned with
                    // the metadata array.
                    ordinals[column] = ordinal++;
                }
            }

            // The record returned here is reused for every row sent through the pipe.
            return new SqlDataRecord(metadata.ToArray());
        }
        #endregion

        #region PublishDataRecord
        /// <summary>
        /// Fills every field of the shared record for the current reader row. A record field with
        /// no mapped reader column gets DBNull, so rows from target types that don't select some
        /// column still fit the common shape. With three fields and the map {0→2, 2→0}, the values
        /// become [reader[2], DBNull, reader[0]].
        /// </summary>
        private static void PublishDataRecord(Dictionary<int, int> record2ReaderOrdinal, int targetTypeKey, SqlDataReader reader, SqlDataRecord record)
        {
            int fieldCount = record.FieldCount;
            object[] values = new object[fieldCount];

            for (int i = 0; i < fieldCount; i++)
            {
                int readerOrdinal;
                if (record2ReaderOrdinal.TryGetValue(i, out readerOrdinal))
                {
                    values[i] = reader[readerOrdinal];
                }
                else
                {
                    values[i] = DBNull.Value;
                }
            } // for

            // SetValues replaces all fields at once, so nothing from the previous row is left
            // behind.
            record.SetValues(values);
        }
        #endregion

        #region GetRecordToReaderOrdinalMap
        /// <summary>
        /// Maps record ordinals to reader ordinals for one target type. The reader ordinal is the
        /// column's index in SelectedColumns, so this relies on the type's SQL returning columns in
        /// that order. Selected columns that aren't in the record are dropped, and if a column
        /// appears twice, its later index wins.
        /// </summary>
        private static Dictionary<int, int> GetRecordToReaderOrdinalMap(Dictionary<Enum, int> ordinals, TargetType type)
        {
            Dictionary<int, int> record2Reader = new Dictionary<int, int>();

            Enum[] columns = type.SelectedColumns;
            for (int i = 0, len = columns.Length; i < len; i++)
            {
                int recordOrdinal;
                if (ordinals.TryGetValue(columns[i], out recordOrdinal))
                {
                    // Example: if SelectedColumns is [C, A] and the record ordinals are A→0 and
                    // C→1, the map becomes {1→0, 0→1}.
                    record2Reader[recordOrdinal] = i;
                }
            } // for

            return record2Reader;
        }
        #endregion

        #region GetOrdinalToColumnMap
        /// <summary>
        /// Gives each output column its position in GetOutputColumns. Unlike CreateDataRecord, this
        /// includes columns that have no ColumnAttribute.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap(AqlCommand aqlQuery)
        {
            Dictionary<int, Enum> ordinal2ColumnMap = new Dictionary<int, Enum>();

            Enum[] columns = aqlQuery.GetOutputColumns();
            for (int i = 0, len = columns.Length; i < len; i++)
            {
                ordinal2ColumnMap[i] = columns[i];
            }

            return ordinal2ColumnMap;
        }
        #endregion

        #region GetEnumToColumnNameMap
        /// <summary>
        /// Maps each output column to the trimmed name from SqlHelper.Build. That is how
        /// CreateDataRecord names the procedure's result columns, so Execute can read each value
        /// back by name. A column listed twice ends up as a single entry.
        /// </summary>
        private static Dictionary<Enum, string> GetEnumToColumnNameMap(AqlCommand aqlQuery)
        {
            Dictionary<Enum, string> enum2ColumnNameMap = new Dictionary<Enum, string>();

            Enum[] columns = aqlQuery.GetOutputColumns();
            foreach (Enum column in columns)
            {
                enum2ColumnNameMap[column] = SqlHelper.Build(column).Trim();
            }

            return enum2ColumnNameMap;
        }
        #endregion

        #region GetOrdinalToColumnMap
        /// <summary>
        /// Maps reader positions to column enums for one target type, in SelectedColumns order. The
        /// procedure uses it to build an Output from each reader row.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap(TargetType type)
        {
            Dictionary<int, Enum> ordinal2ColumnMap = new Dictionary<int, Enum>();

            Enum[] columns = type.SelectedColumns;
            for (int i = 0, len = columns.Length; i < len; i++)
            {
                ordinal2ColumnMap[i] = columns[i];
            }

            return ordinal2ColumnMap;
        }
        #endregion

        #region RaiseError
        /// <summary>
        /// Passing a long message (&gt;2048 chars) to SqlContext.Pipe.ExecuteAndSend() will crash SQL Server,
        /// Since the message is query result from audit store which may have arbitrary length, we should
        /// handle this. An effective way is to call RAISERROR on the database side to retrieve the message.
        /// </summary>
        /// <param name="error">ErrorState enum</param>
        /// <param name="msg">Message that would be return</param>
        private static void RaiseError(ErrorState error, string msg)
        {
            //Accoring to Sql Server Book On Line: "Use a value of 127 to 255 for user-defined error messages.
            int stateCode = (byte)error;
            // The ErrorState value, cast to byte, becomes the RAISERROR state argument.
            string errorState = stateCode.ToString();
            //Escape single quotes in msg passed to raiserror, otherwise we get exception.
            string errorMessage = string.Format("'{0}'", msg.Replace("'", "''"));

            // Severity 16 makes the error reach the client as a SqlException. The message goes in
            // as a quoted T-SQL literal with its single quotes doubled.
            string sqlStatement = string.Format(@" RAISERROR (  {0}  ,16,  {1}  ) ",
                        errorMessage, errorState);

            using (SqlCommand commandRaiseError = SqlHelper.CreateCommand(sqlStatement))
            {
                // Runs the RAISERROR on the context connection, so the error is delivered to the
                // caller of the procedure.
                SqlContext.Pipe.ExecuteAndSend(commandRaiseError);
            }
        }
        #endregion
        #region struct Input
        /// <summary>
        /// Parameters for Execute, carried as public fields. A default-constructed value has a null
        /// statement, id 0 and IsAuditRoleQuery false.
        /// </summary>
        public struct Input
        {
            public string AqlStatement;

            public int AuditDatabaseId;

            public Input(string aqlStatement, int auditDatabaseId, bool isAuditRoleQuery)
            {
                AqlStatement = aqlStatement;
                AuditDatabaseId = auditDatabaseId;
                IsAuditRoleQuery = isAuditRoleQuery;
            }

            public bool IsAuditRoleQuery;
        }
        #endregion

        #region StoredProcedure
        /// <param name="isAuditRoleQuery">Client can have Access Entitlement on the database without Audit Entitlement</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "QueryRun")]
        public static void StoredProcedure(string clientVersion, string aqlStatement, int auditDatabaseId, bool isAuditRoleQuery)
        {
            // The client version is checked before any permission lookup, database lookup or
            // query.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // This AccessRight on the context connection supplies the permission flags here and,
            // later, the audit store database connection string.
            AccessRight accessRight = new AccessRight("context connection=true");
            string resultMsg = string.Empty;
            // The flag chooses which one permission is required: Audit Role queries need
            // CanManageAuditRole and other queries need CanPerformAudit.
            if (isAuditRoleQuery && (!accessRight.CanManageAuditRole))
            {
                resultMsg = "You cannot execute QueryRun stored procedure because you have no permission to run Audit Role query.";
            }
            else if (!isAuditRoleQuery && (!accessRight.CanPerformAudit))
            {
                resultMsg = "You cannot execute QueryRun stored procedure because you have no permission to run query.";
            }

            if (!string.IsNullOrEmpty(resultMsg))
            {
                // State 127 is in the user-defined range. The message texts contain no quotes, so
                // they are inserted without escaping. The procedure returns without opening a
                // result set.
                string sqlStatement = string.Format("RAISERROR('{0}',16,{1})", resultMsg, 127);

                using (SqlCommand commandRaiseError = SqlHelper.CreateCommand(sqlStatement))
                {
                    SqlContext.Pipe.ExecuteAndSend(commandRaiseError);
                }
                return;
            }

            #region Get audit store database type, audit store id at first.
            // The -1 never reaches the query: the lookup below either sets the type or throws.
            int auditStoreDatabaseType = -1;     // fake
            {
                AuditStoreDatabaseGetByIdV1.Input input = new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId);
                // A Count of zero means no audit store database matched the id.
                AuditStoreDatabaseGetByIdV1.Output outputAuditStoredbs = AuditStoreDatabaseGetByIdV1.ExecuteNonQuery("context connection=true", input);

                int auditStoreId = -1;
                if (outputAuditStoredbs.Count > 0)
                {
                    auditStoreDatabaseType = outputAuditStoredbs.Type;
                    auditStoreId = outputAuditStoredbs.AuditStoreId;
                    using (SqlConnection connTrace = new SqlConnection("context connection=true"))
                    {
                        connTrace.Open();
                        SqlTrace.Trace(connTrace, "Audit Store Database type = {0}", auditStoreDatabaseType);
                        SqlTrace.Trace(connTrace, "Audit Store ID = {0}", auditStoreId);
                    }
                }
                else
                {
                    string strError = "Failed to get Audit Store Database information from Audit Server.";
                    using (SqlConnection connTrace = new SqlConnection("context connection=true"))
                    {
                        connTrace.Open();
                        SqlTrace.Trace(connTrace, "AuditStoreDatabaseGetByIdV1 error : {0}", strError);
                    }
                    // Thrown before SendResultsStart, so the caller gets the error and no result
                    // set.
                    throw new Exception(strError);
                }
                #endregion Get audit store database type, audit store id at first.

                #region Get audit store name secondly.
                // The name lookup needs the audit store id found by the first lookup, so the two
                // lookups must run in this order.
                AuditStoreGetByIdV3.Input inputAuditStore = new AuditStoreGetByIdV3.Input(auditStoreId);
                AuditStoreGetByIdV3.Output outputAuditStores = AuditStoreGetByIdV3.ExecuteNonQuery("context connection=true", inputAuditStore);

                string auditStoreName;
                if (outputAuditStores.Count > 0)
                {
                    auditStoreName = outputAuditStores.Name;
                    using (SqlConnection connTrace = new SqlConnection("context connection=true"))
                    {
                        connTrace.Open();
                        SqlTrace.Trace(connTrace, "Audit Store name = {0}", auditStoreName);
                    }
                }
                else
                {
                    string strError = "Failed to get Audit Store information from Audit Server.";
                    using (SqlConnection connTrace = new SqlConnection("context connection=true"))
                    {
                        connTrace.Open();
                        SqlTrace.Trace(connTrace, "AuditStoreGetById error : {0}", strError);
                    }
                    throw new Exception(strError);
                }
                #endregion Get audit store name secondly.

                // Parsing needs the store id, store name, database id and database type. It
                // produces the output columns and the target types used below.
                AqlCommand aqlQuery = AqlCommand.Parse(aqlStatement, auditStoreId, auditStoreName, auditDatabaseId, auditStoreDatabaseType);
                
                using (SqlConnection connTrace = new SqlConnection("context connection=true"))
                {
                    connTrace.Open();

                    // ORIGINAL_LOGIN returns the login that opened the session even under
                    // impersonation, so the trace records the real caller.
                    using (SqlCommand commGetTraceInfo = SqlHelper.CreateCommand(connTrace, "SELECT ORIGINAL_LOGIN()"))
                    {
                        string executedBy = commGetTraceInfo.ExecuteScalar() as string;
                        SqlTrace.Trace(connTrace, "Executed by = {0}", executedBy);
                        SqlTrace.Trace(connTrace, "AQL query = {0}", aqlStatement);
                    }
                }
                // Each type's SQL is generated once, before the audit connection opens, so the
                // traced text is exactly what runs later for that type.
                Dictionary<TargetType, string> sqlTargetTypeMap = new Dictionary<TargetType, string>();

                // Prepare the Sql Statements for target type
                foreach (TargetType eachTargetType in aqlQuery.TargetTypes)
                {
                    string sql = eachTargetType.GetSqlStatement();
                    sqlTargetTypeMap[eachTargetType] = sql;

                    using (SqlConnection connTrace = new SqlConnection("context connection=true"))
                    {
                        connTrace.Open();
                        SqlTrace.Trace(connTrace, "=== " + eachTargetType.Name + " ===");
                        SqlTrace.Trace(connTrace, sql);
                    }
                }

                Dictionary<Enum, int> ordinals;
                // The record shape is fixed once here and serves every target type.
                SqlDataRecord record = CreateDataRecord(aqlQuery, out ordinals);

                //Dictionary for distinct. key: column value string, value: to determine if key contains
                //Use string as key, DO NOT use object, some object may not implement IEqualitable interface
                Dictionary<string, object> distinctDictionary = new Dictionary<string, object>(1024);

                // Starts as null so the finally block can tell whether a connection was created.
                SqlConnection connAudit = null;
                // Set only on paths that rethrow. The finally block reads it to decide whether to
                // call SendResultsEnd.
                bool rethrown = false;

                try
                {
                    // Opened before SendResultsStart, so a SqlException here finds
                    // IsSendingResults false and is reported through RaiseError.
                    connAudit = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                    connAudit.Open();
                    
                    // Opens the single result set that rows from every target type go into.
                    SqlContext.Pipe.SendResultsStart(record);

                    foreach (TargetType type in aqlQuery.TargetTypes)
                    {
                        if (!type.IsSupportedType((AuditStoreDatabaseType)auditStoreDatabaseType))
                        {
                            //PROGRAMMER ERROR: this should never happen.
                            continue;
                        }

                        // Both maps are rebuilt for each type because each type selects its own
                        // columns in its own order.
                        Dictionary<int, int> record2ReaderOrdinal = QueryRun.GetRecordToReaderOrdinalMap(ordinals, type);
                        Dictionary<int, Enum> ordinal2Column = QueryRun.GetOrdinalToColumnMap(type);

                        // When the type has group factories, only the first one parses rows;
                        // otherwise the type itself parses them.
                        OutputFactory outputFactory = type.GroupFactories.Count <= 0 ? type : type.GroupFactories[0];
                        bool isGroupFactory = outputFactory is GroupFactory;

                        using (SqlCommand command = SqlHelper.CreateCommand(connAudit, sqlTargetTypeMap[type]))
                        {
                            SqlDataReader reader = command.ExecuteReader();
                            try
                            {
                                while (reader.Read())
                                {
                                    // The Output is built from the full reader row. The factory
                                    // turns it into an item whose Key is used to de-duplicate.
                                    Output output = Output.CreateInstance(ordinal2Column, reader);
                                    Query.Output item = outputFactory.Parse(output);

                                    bool addResult = false;
                                    // Group factory rows are always sent. Other rows are sent only
                                    // the first time their key is seen, and because
                                    // distinctDictionary lives outside the loop this holds across
                                    // target types: if two types both yield key "x", only the
                                    // first row goes out.
                                    if (isGroupFactory)
                                    {
                                        addResult = true;
                                    }
                                    else
                                    {                                        
                                        if (!distinctDictionary.ContainsKey(item.Key))
                                        {
                                            distinctDictionary.Add(item.Key, null);
                                            addResult = true;
                                        }
                                    }

                                    if (addResult)
                                    {
                                        // Fills the reused record with this row's values;
                                        // SendResultsRow then sends the values it holds now.
                                        PublishDataRecord(record2ReaderOrdinal, type.Key, reader, record);
                                        SqlContext.Pipe.SendResultsRow(record);
                                    }

                                } // while
                            }
                            catch (Exception)
                            {
                                // Cancelling before the reader is closed in finally means the
                                // close doesn't have to read through the remaining rows before the
                                // exception goes on.
                                command.Cancel();
                                throw;
                            }
                            finally
                            {
                                reader.Close();
                            }
                        }
                    } // foreach
                }
                catch (SqlException ex)
                {
                    if (SqlContext.Pipe.IsSendingResults)
                    {
                        // if error occurs after Pipe.SendResultsStart() has been executed,
                        // we must not call Pipe.SendResultEnd() here. The following rethrow
                        // will call Pipe.SendResultsEnd(). Otherwise, will get "runtime error"
                        rethrown = true;
                        throw;
                    }
                    else
                    {
                        // Passing a long message (>2048 chars) to SqlContext.Pipe.ExecuteAndSend() this will crash the Sql Server,
                        // To fix it, must find another way to send out error message.

                        // If we put the message result in string[], the client side cannot get the result, because of the mapping machsnism?
                        // Finally, use "RAISERROR" on the server side to send the message out, on the client side, this will becomes a
                        // SqlException, and we will get the real error msg from "Server.OpenConnection()" SqlException error message.
                        RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", ex.Number, ex.Message));
                    }
                }
                catch (Exception)
                {
                    // Exceptions other than SqlException always propagate, with the pipe left for
                    // the rethrow to end.
                    rethrown = true;
                    throw;
                }
                finally
                {
                    if (null != connAudit)
                    {
                        // The audit connection is closed on every path once it has been created.
                        connAudit.Close();
                    }

                    // SendResultsEnd is called only when a result set is open and no exception is
                    // propagating, that is, after normal completion.
                    if (SqlContext.Pipe.IsSendingResults && !rethrown)
                    {
                        SqlContext.Pipe.SendResultsEnd();
                    }
                }
            }
        }
        #endregion

        #region Execute
        /// <summary>
        /// Client side of the procedure. Because this is an iterator, the lookups and the procedure
        /// call run only when enumeration starts. The AQL is parsed here as well so the result
        /// columns can be read by name. The stored procedure is called with the statement, database
        /// id and role flag.
        /// </summary>
        public static IEnumerable<Output> Execute(string connectionString, Input input)
        {
            string aqlStatement = input.AqlStatement;
            int auditDatabaseId = input.AuditDatabaseId;

            new AccessRight(connectionString);

            AuditStoreDatabaseGetByIdV1.Output outputAuditStoredbs = AuditStoreDatabaseGetByIdV1.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
            // These are the same two lookups as in the procedure, but the errors include the
            // failing id.
            if (outputAuditStoredbs.Count <= 0)
            {
                string strError = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
                throw new Exception(strError);
            }

            AuditStoreGetByIdV3.Output outputAuditStores = AuditStoreGetByIdV3.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(outputAuditStoredbs.AuditStoreId));
            if (outputAuditStores.Count <= 0)
            {
                string strError = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", outputAuditStoredbs.AuditStoreId);
                throw new Exception(strError);
            }

            AqlCommand aqlQuery = AqlCommand.Parse(aqlStatement, outputAuditStoredbs.AuditStoreId, outputAuditStores.Name, auditDatabaseId, outputAuditStoredbs.Type);
            Dictionary<Enum, string> enum2ColumnName = QueryRun.GetEnumToColumnNameMap(aqlQuery);

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                SqlTrace.Trace(connection, "QueryRun");
                SqlTrace.Trace(connection, "@aqlStatement = {0}", aqlStatement);
                SqlTrace.Trace(connection, "@auditDatabaseId = {0}", auditDatabaseId);
                SqlTrace.Trace(connection, "@isAuditRoleQuery = {0}", input.IsAuditRoleQuery);

                // Calls the stored procedure named QueryRun on the given connection.
                using (SqlCommand command = SqlHelper.CreateCommand(connection, "QueryRun", true))
                {
                    command.Parameters.Add(new SqlParameter("@aqlStatement", aqlStatement));
                    command.Parameters.Add(new SqlParameter("@auditDatabaseId", auditDatabaseId));
                    command.Parameters.Add(new SqlParameter("@isAuditRoleQuery", input.IsAuditRoleQuery));

                    SqlDataReader reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // Each row is turned into an Output by column name, and the
                            // SessionType value becomes its target type key.
                            Output output = Output.CreateFromQueryRunResult(enum2ColumnName, reader);
                            if (output != null)
                            {
                                yield return output;
                            }
                        } // while
                    }
                    finally
                    {
                        // This finally also runs when the caller disposes the enumerator before
                        // the end, so the reader is closed in that case too.
                        reader.Close();
                    }
                }
            }
        }
        #endregion

        #region Output
        /// <summary>
        /// A sparse set of column values for one row. DBNull values are not stored, so TryGetValue
        /// returns false both for NULL and for columns that weren't selected. The target type key
        /// stays 0 unless a factory that reads SessionType sets it.
        /// </summary>
        public class Output
        {
            private Dictionary<Enum, object> m_values = new Dictionary<Enum, object>();
            private int m_typeKey;

            internal Output()
            { }

            /// <summary>
            /// Copies values by position. Reader columns with no entry in the map, and NULL values,
            /// are skipped.
            /// </summary>
            internal static Output CreateInstance(Dictionary<int, Enum> ordinal2Column, SqlDataReader reader)
            {
                Output output = new Output();
                int count = reader.FieldCount;
                object[] values = new object[count];
                reader.GetValues(values);

                for (int i = 0; i < count; i++)
                {
                    Enum ordinal;
                    if (ordinal2Column.TryGetValue(i, out ordinal) && !(values[i] is DBNull))
                    {
                        output.m_values[ordinal] = values[i];
                    }
                }

                return output;
            }

            /// <summary>
            /// Reads each mapped column by name, so each name must exist in the reader's result.
            /// The type key comes from the first non-null Session or USession SessionType met in
            /// the dictionary's order. For example, if USession.SessionType is DBNull and
            /// Session.SessionType is 3, the key is 3.
            /// </summary>
            internal static Output CreateFromQueryRunResult(Dictionary<Enum, string> enum2ColumnName, SqlDataReader reader)
            {
                Output output = new Output();

                bool foundTypeColumn = false;

                foreach (KeyValuePair<Enum, string> pair in enum2ColumnName)
                {
                    // fetch the column name from the result set by name
                    object rawValue = reader[pair.Value];
                    if (!(rawValue is DBNull))
                    {
                        output.m_values[pair.Key] = rawValue;
                    }

                    if (!foundTypeColumn)
                    {
                        // The target type key comes from the first non-null SessionType column of
                        // Session or USession. If neither has a value, an exception is
                        // thrown.
                        if (!(rawValue is DBNull) && (pair.Key.Equals(Session.SessionType) || pair.Key.Equals(USession.SessionType)))
                        {
                            output.m_typeKey = Convert.ToInt32(rawValue);
                            foundTypeColumn = true;
                        }
                    }
                }

                if (!foundTypeColumn)
                {
                    throw new Exception("Missing SessionType column in data reader.");
                }

                return output;
            }

            /// <summary>
            /// Does the same as the name-based version but by position, so the first non-null
            /// SessionType in reader column order sets the key. A row with no mapped non-null
            /// SessionType throws.
            /// </summary>
            internal static Output CreateFromQueryRunResult(Dictionary<int, Enum> ordinal2Column, SqlDataReader reader)
            {
                Output output = new Output();
                int count = reader.FieldCount;
                object[] values = new object[count];
                reader.GetValues(values);
                
                bool foundTypeColumn = false;

                for (int i = 0; i < count; i++)
                {
                    Enum currentEnum;
                    if (ordinal2Column.TryGetValue(i, out currentEnum) && !(values[i] is DBNull))
                    {
                        output.m_values[currentEnum] = values[i];

                        if (!foundTypeColumn)
                        {
                            if (currentEnum.Equals(Session.SessionType) || currentEnum.Equals(USession.SessionType))
                            {
                                output.m_typeKey = Convert.ToInt32(values[i]);
                                foundTypeColumn = true;
                            }
                        }
                    }
                }

                if (!foundTypeColumn)
                {
                    throw new Exception("Missing SessionType column in data reader.");
                }

                return output;
            }

            /// <summary>
            /// Copies values by position like CreateInstance and never sets the type key, so
            /// TargetTypeKey stays 0.
            /// </summary>
            internal static Output CreateFromQueryRunResult2(Dictionary<int, Enum> ordinal2Column, SqlDataReader reader)
            {
                Output output = new Output();
                int count = reader.FieldCount;
                object[] values = new object[count];
                reader.GetValues(values);

                for (int i = 0; i < count; i++)
                {
                    Enum currentEnum;
                    if (ordinal2Column.TryGetValue(i, out currentEnum) && !(values[i] is DBNull))
                    {
                        output.m_values[currentEnum] = values[i];

                    }
                }

                return output;
            }
            public int TargetTypeKey
            {
                get { return m_typeKey; }
            }

            /// <summary>
            /// Returns the dictionary's live key collection, so columns added later by SetValue
            /// show up in it.
            /// </summary>
            public System.Collections.Generic.ICollection<Enum> GetColumns()
            {
                return m_values.Keys;
            }

            /// <summary>
            /// Adds or overwrites the column. Unlike the factory methods, it stores whatever value
            /// is passed, including DBNull and null.
            /// </summary>
            public void SetValue(Enum column, object value)
            {
                if (m_values.ContainsKey(column))
                {
                    m_values[column] = value;
                }
                else
                {
                    m_values.Add(column, value);
                }
            }

            [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate")]
            [SuppressMessage("Microsoft.Design", "CA1043:UseIntegralOrStringArgumentForIndexers")]
            public bool TryGetValue(Enum column, out object value)
            {
                // Returns false, with value set to null, for a column that was never stored.
                return m_values.TryGetValue(column, out value);
            }
        }
        #endregion
    }
}
