/*
 * Streams login-related audit trail events out of an audit store database as a SQL CLR stored
 * procedure, and offers a client-side wrapper that calls that procedure and yields typed rows. The
 * server side builds one SELECT over the event, base event, category and product tables. It
 * filters to fixed product and category names plus the caller's event ids, user, machine and time
 * clause, and sends each row back through SqlContext.Pipe. GetColumns is the single column list
 * shared by the SELECT list, the result metadata and the client's ordinal map, so all three stay
 * aligned only while they read it in the same order. The client side resolves the audit store
 * behind the given audit database id before it invokes the procedure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using System.Text;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This class provides method to get Login Report Audit Trail Event.
    /// </summary>
    [Obsolete("19.73.0.0")]
    [ContainsStoredProcedure]
    public class LoginReportAuditTrailEventGet
    {
        /// <summary>
        /// Compared against the product name inside a single-quoted SQL literal with no escaping,
        /// so the value must not contain an apostrophe.
        /// </summary>
        private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";

        /// <summary>
        /// Category whose events are always filtered by eventIds_DZWin; the same unescaped-literal
        /// rule as the product name applies.
        /// </summary>
        private const string DZWIN_CATEGORY = "DirectAuthorize - Windows";

        /// <summary>
        /// Category added through an OR branch only when category_DAWin is true, and filtered by
        /// eventIds_DAWin.
        /// </summary>
        private const string DAWIN_CATEGORY = "DirectAudit - Windows";

        #region Stored procedure definition

        /// <summary>
        /// Checks the client version, builds the query text, opens the audit store database chosen
        /// by auditDatabaseId and streams every matching row to the caller, newest EventTime first.
        /// Event id lists pass through SanitizeIdList, and user and machine are escaped and sent as
        /// N'' literals. timeSql is appended through StringPredicate.GetFirstSQLString, and an
        /// empty user, machine or timeSql adds no condition.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "LoginReportAuditTrailEventGet")]
        public static void StoredProcedure(string clientVersion, string user, string machine, string eventIds_DZWin, bool category_DAWin, string eventIds_DAWin, string timeSql, int auditStoreId, int auditDatabaseId)
        {
            // CLR stored procedures cannot (reliably) check the client assembly version
            // as assemblies can share the same version number, physically different assembly, same
            // version number, same public key token, different function.

            // So we'll have to go old-school and use client sent version string.
            StoredProcedureHelper.CheckVersion(clientVersion);
            // Built on the context connection; below it is used only to look up the connection
            // string of the audit store database.
            AccessRight accessRight = new AccessRight("context connection=true");
            Enum[] columns = GetColumns();
            bool first = true;
            StringBuilder builder = new StringBuilder();
            foreach (Enum column in columns)
            {
                // Columns are matched by enum member name: one named AuditStoreId becomes the
                // auditStoreId argument aliased as [AuditStoreId], one named SessionType becomes
                // the Windows session type converted to TINYINT, and any other is emitted by
                // SqlHelper.Build.
                string pString = column.ToString() == Session.AuditStoreId.ToString() ? SqlHelper.Build(auditStoreId,"AS",string.Format("[{0}]",Session.AuditStoreId.ToString())) : (column.ToString() == Session.SessionType.ToString() ? SqlHelper.Build(SqlHelper.Convert(SqlDbType.TinyInt, SessionType.Windows), "AS", string.Format("[{0}]", Session.SessionType.ToString())) : SqlHelper.Build(column));
                // The flag keeps a comma from leading the list, so four columns give "a,b,c,d".
                if (first)
                {
                    builder.Append(pString);
                    first = false;
                }
                else
                {
                    builder.AppendFormat(",{0}", pString);
                }
            }

            // With category_DAWin false the filter is (DZWin category AND EventID IN (...)). When
            // it is true, an OR branch for the DAWin category is added inside the same outer
            // parentheses, so the product-name test still applies to both. An empty id list
            // becomes IN (NULL), which matches no row for that category.
            string strSql = SqlHelper.Build(
                "SELECT", builder.ToString(),
                "FROM", typeof(AuditTrailEvent),
                "INNER JOIN", typeof(BaseAuditTrailEvent), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                "INNER JOIN", typeof(AuditTrailCategory), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                "INNER JOIN", typeof(AuditTrailProduct), "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID, 
                "WHERE", AuditTrailProduct.Name, "=", string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME), 
                "AND", "(",
                        "(",AuditTrailCategory.Category,"=", string.Format("'{0}'", DZWIN_CATEGORY), "AND", BaseAuditTrailEvent.EventID, "IN", "(", SanitizeIdList(eventIds_DZWin), ")", ")",
                        !category_DAWin ? SqlHelper.Build(string.Empty) : SqlHelper.Build("OR", "(", AuditTrailCategory.Category, "=", string.Format("'{0}'", DAWIN_CATEGORY), "AND", BaseAuditTrailEvent.EventID, "IN", "(", SanitizeIdList(eventIds_DAWin), ")", ")"),
                ")",
                String.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                String.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                String.IsNullOrEmpty(timeSql) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSql)),
                "ORDER BY",AuditTrailEvent.EventTime, "DESC");

            // Declared outside the try so the finally block can close it even when opening fails.
            SqlConnection conn = null;
            {
                // Set whenever an exception leaves this method, so the finally block skips
                // SendResultsEnd on a result set that is being aborted.
                bool raiseError = false;

                // Create metadata
                SqlDataRecord record = CreateDataRecord();

                try
                {
                    // Opening can fail before any result set starts; such a SqlException is turned
                    // into a RAISERROR by the handler below.
                    conn = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                    conn.Open();

                    // Logs the final query text on this connection before it runs.
                    SqlTrace.Trace(conn, "strSql = {0}", strSql);

                    // Start result set
                    SqlContext.Pipe.SendResultsStart(record);

                    // The result set is started before the command runs, so an error from
                    // ExecuteReader or Read occurs while IsSendingResults is true and is rethrown
                    // rather than raised.
                    using (SqlCommand cmd = SqlHelper.CreateCommand(conn, strSql))
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            try
                            {
                                // Each row overwrites and resends the single record object built
                                // by CreateDataRecord.
                                while (reader.Read())
                                {
                                    // Put values to the record
                                    PublishDataRecord(reader, record);

                                    // Publish it
                                    SqlContext.Pipe.SendResultsRow(record);
                                }
                            }
                            catch (Exception)
                            {
                                // Cancels the running command before the reader is closed in
                                // finally, so closing does not have to read through the remaining
                                // rows.
                                cmd.Cancel();
                                throw;
                            }
                            finally
                            {
                                reader.Close();
                            }
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // Once a result set has started, the exception is rethrown instead of being
                    // raised through the pipe, and the flag stops the finally block from ending
                    // that result set.
                    if (SqlContext.Pipe.IsSendingResults)
                    {
                        // This exception must not occurred when record is sending.
                        raiseError = true;
                        // throw exception and it can be caught by client.
                        throw;
                    }
                    // This error must be raised by code, but raising SQL error can be catched by client.
                    RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", ex.Number, ex.Message));
                }
                catch (Exception)
                {
                    // Any non-SQL failure is rethrown, and the flag keeps the finally block from
                    // ending a result set that was cut short.
                    raiseError = true;
                    throw;
                }
                finally
                {
                    // conn stays null when the connection string lookup or the constructor throws.
                    if (null != conn)
                    {
                        conn.Close();
                    }

                    // Only a fully sent result set is ended here; after a rethrow, SendResultsEnd
                    // is skipped.
                    if (SqlContext.Pipe.IsSendingResults && (false == raiseError))
                    {
                        // After send all rows, close result set.
                        SqlContext.Pipe.SendResultsEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Sends a severity-16 RAISERROR through the pipe, using the ErrorState value cast to byte
        /// as the state. The message is wrapped in single quotes with embedded quotes doubled, so
        /// can't becomes 'can''t' and the statement reads RAISERROR ('can''t',16,&lt;state&gt;).
        /// </summary>
        private static void RaiseError(ErrorState error, string msg)
        {
            // Get error number
            int result = (byte)error;
            string strErrorState = result.ToString();

            // Get message
            string message = string.Format("'{0}'", msg.Replace("'", "''"));

            // Create call sql string
            string sql = SqlHelper.Build("RAISERROR (", message, ",16,", strErrorState, ")");

            using (SqlCommand command = SqlHelper.CreateCommand(sql))
            {
                // This function will execute command and send result to client, but no execption will raise on client side.                
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        #endregion

        #region Reuse Method
        /// <summary>
        /// Builds the result-set schema in GetColumns order from each column's ColumnAttribute,
        /// naming fields with the same SqlHelper.Build text used in the SELECT list. A column
        /// without the attribute is skipped, which would shift later fields against the reader
        /// ordinals copied by PublishDataRecord.
        /// </summary>
        private static SqlDataRecord CreateDataRecord()
        {
            List<SqlMetaData> recordMetaData = new List<SqlMetaData>();
            Enum[] columns = GetColumns();
            foreach (Enum column in columns)
            {
                var field = column.GetType().GetField(column.ToString());
                ColumnAttribute columnAttribute = System.Attribute.GetCustomAttribute(field, typeof(ColumnAttribute)) as ColumnAttribute;
                if (null != columnAttribute)
                {
                    // For Decimal, MaxLength is cast to byte and used as the precision with scale
                    // 0, so the attribute must set MaxLength or .Value throws.
                    if (columnAttribute.Type == SqlDbType.Decimal)
                    {
                        recordMetaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), columnAttribute.Type, (byte)columnAttribute.MaxLength.Value, (byte)0));
                        continue;
                    }
                    // Other types take MaxLength as their size when it is present, and the type
                    // alone otherwise.
                    if (columnAttribute.MaxLength.HasValue)
                    {
                        recordMetaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), columnAttribute.Type, columnAttribute.MaxLength.Value));
                    }
                    else
                    {
                        recordMetaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), columnAttribute.Type));
                    }
                }
            }
            SqlDataRecord record = new SqlDataRecord(recordMetaData.ToArray());
            return record;
        }

        /// <summary>
        /// Copies the first FieldCount reader columns by ordinal into the record, so the SELECT
        /// list and the metadata must list the same columns in the same order; DBNull values pass
        /// through unchanged.
        /// </summary>
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            int size = record.FieldCount;
            object[] values = new object[size];

            for (int i = 0; i < size; i++)
            {
                values[i] = reader[i];
            }

            record.SetValues(values);
        }

        /// <summary>
        /// This order fixes the result ordinals: 0 Username, 1 Machine, 2 EventTime, 3 EventID.
        /// </summary>
        private static Enum[] GetColumns()
        {
            Enum[] columns =
                {
                    AuditTrailEvent.Username,
                    AuditTrailEvent.Machine,
                    AuditTrailEvent.EventTime,
                    BaseAuditTrailEvent.EventID,
                };
            return columns;
        }

        // Map ordinal(number) to a particular Enum(column)
        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            // Keys run from 0 to columns.Length - 1 and follow GetColumns, so ordinal 3 maps to
            // BaseAuditTrailEvent.EventID.
            Dictionary<int, Enum> dictionary = new Dictionary<int, Enum>();

            Enum[] columns = GetColumns();

            int n = 0;
            int length = columns.Length;
            while (n < length)
            {
                dictionary[n] = columns[n];
                n++;
            }
            return dictionary;
        }

        // Keep only integer entries of a comma separated id list
        private static string SanitizeIdList(string ids)
        {
            // Null or empty input yields NULL, so the query reads IN (NULL) and that category
            // contributes no rows.
            if (string.IsNullOrEmpty(ids))
            {
                return "NULL";
            }

            List<string> valid = new List<string>();
            // Each part is trimmed and parsed as a long with the invariant culture. Parts that
            // fail, including empty parts and values outside the long range, are dropped. For "5,
            // x,,-7" the result is "5,-7", and if nothing survives the result is NULL again.
            foreach (string part in ids.Split(','))
            {
                long value;
                if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    valid.Add(value.ToString(CultureInfo.InvariantCulture));
                }
            }
            return valid.Count > 0 ? string.Join(",", valid) : "NULL";
        }
        #endregion

        #region Client-side SqlMethod function
        /// <summary>
        /// This structure type defines the input of this stored procedure
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Mirrors the procedure parameters except clientVersion and auditStoreId; Execute
            /// resolves the audit store id from AuditDatabaseId.
            /// </summary>
            public string User;
            public string Machine;
            public string TimeSql;
            public string EventIds_DZWin;
            public bool Category_DAWin;
            public string EventIds_DAWin;
            public int AuditDatabaseId;

            /// <summary>
            /// Construction function for input.
            /// </summary>
            /// <param name="user"></param>
            /// <param name="machine"></param>
            /// <param name="eventIds_DZWin"></param>
            /// <param name="category_DAWin"></param>
            /// <param name="eventIds_DAWin"></param>
            /// <param name="timeSql"></param>
            /// <param name="auditDatabaseId"></param>
            public Input(string user, string machine, string eventIds_DZWin, bool category_DAWin, string eventIds_DAWin, string timeSql, int auditDatabaseId)
            {
                User = user;
                Machine = machine;
                TimeSql = timeSql;
                EventIds_DZWin = eventIds_DZWin;
                Category_DAWin = category_DAWin;
                EventIds_DAWin = eventIds_DAWin;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Iterator method: nothing runs, including the two lookups, until enumeration starts, and
        /// the connection stays open until enumeration ends or the enumerator is disposed. The
        /// audit database id must resolve to a database, and that database's store to an audit
        /// store; otherwise an Exception naming the id is thrown before the procedure is called.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            // Always replaced by the looked-up store id before it is sent.
            int auditStoreId = -1;
            int auditDatabaseId = input.AuditDatabaseId;
            var ordinalToColumnMap = GetOrdinalToColumnMap();
            AuditStoreDatabaseGetByIdV1.Output auditStoreDatabaseGetByIdResult = AuditStoreDatabaseGetByIdV1.ExecuteNonQuery(connectionString,
                new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));

            if (auditStoreDatabaseGetByIdResult.Count <= 0)
            {
                string message = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
                throw new Exception(message);
            }

            // Only confirms that the store exists; no other value is taken from this result.
            AuditStoreGetByIdV3.Output auditStoreResult = AuditStoreGetByIdV3.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(auditStoreDatabaseGetByIdResult.AuditStoreId));

            if (auditStoreResult.Count <= 0)
            {
                string message = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", auditStoreDatabaseGetByIdResult.AuditStoreId);
                throw new Exception(message);
            }

            auditStoreId = auditStoreDatabaseGetByIdResult.AuditStoreId;

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // Parameters are added by name with AddWithValue, so their SQL types follow the
                // .NET values.
                using (SqlCommand cmd = SqlHelper.CreateCommand(conn, "LoginReportAuditTrailEventGet", true))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@user", input.User);
                    cmd.Parameters.AddWithValue("@machine", input.Machine);
                    cmd.Parameters.AddWithValue("@eventIds_DZWin", input.EventIds_DZWin);
                    cmd.Parameters.AddWithValue("@category_DAWin", input.Category_DAWin);
                    cmd.Parameters.AddWithValue("@eventIds_DAWin", input.EventIds_DAWin);
                    cmd.Parameters.AddWithValue("@timeSql", input.TimeSql);
                    cmd.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    cmd.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var output = QueryRun.Output.CreateFromQueryRunResult2(ordinalToColumnMap, rd);
                            // Rows for which CreateFromQueryRunResult2 returns null are skipped
                            // rather than yielded.
                            if (output == null)
                                continue;
                            yield return output;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
