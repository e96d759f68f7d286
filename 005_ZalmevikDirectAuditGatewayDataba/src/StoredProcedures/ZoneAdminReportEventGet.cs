/*
 * Streams configuration audit events as a SQL CLR result set and lets a client run the same
 * procedure by name. StoredProcedure checks the client version, builds a SELECT over five joined
 * tables, runs it on the audit store database chosen by id, and sends each row through the pipe.
 * GetColumns is the one source of column order: the SELECT list, CreateDataRecord's metadata and
 * GetOrdinalToColumnMap all follow it, so reader ordinal i matches record field i. Execute first
 * resolves and checks the audit store through two lookup procedures, then calls the procedure and
 * turns each row into a QueryRun.Output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Offers the event query in two forms: a server-side procedure entry point, and Execute for
    /// callers that hold a connection string.
    /// </summary>
    [ContainsStoredProcedure]
    [Obsolete("19.73.0.0")]
    public class ZoneAdminReportEventGet
    {       
        /// <summary>
        /// Both constants are put into the WHERE clause between single quotes without escaping, so
        /// neither may contain a quote.
        /// </summary>
        const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
        const string ZalmevikConfig_CATEGORY = "Zalmevik Configuration";
        
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid,ExecuteBy = "user")]        
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "ZoneAdminReportEventGet")]
        public static void StoredProcedure(string clientVersion, string user, string machine, string timeSql, int auditStoreId, int auditDatabaseId)
        {
            StoredProcedureHelper.CheckVersion(clientVersion);

            // Built on the context connection and used below only to look up the connection string
            // for auditDatabaseId.
            AccessRight accessRightRestrict = new AccessRight("context connection=true");

            Enum[] columns = GetColumns();

            // The first flag keeps a comma off the front of the list: for columns A, B, C the
            // builder holds "A,B,C".
            bool first = true;
            StringBuilder stb = new StringBuilder();
            foreach (Enum column in columns)
            {
                string columnName = SqlHelper.Build(column);

                if (first)
                {
                    stb.Append(columnName);
                    first = false;
                }
                else
                {
                    stb.AppendFormat(",{0}", columnName);
                }
            }
            // A null or empty user, machine or timeSql adds no condition. User and machine are
            // escaped and written as N'...' Unicode literals, and timeSql adds only what
            // GetFirstSQLString returns. Rows come back newest first by EventTime.
            string strSql =
SqlHelper.Build(
"(SELECT",
stb.ToString(),
"FROM", typeof(AuditTrailEvent),
"INNER JOIN", typeof(BaseAuditTrailEvent), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
"INNER JOIN", typeof(AuditEventStrings), "ON", AuditEventStrings.Id, "=", BaseAuditTrailEvent.Id,
"INNER JOIN", typeof(AuditTrailCategory), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
"INNER JOIN", typeof(AuditTrailProduct), "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
"WHERE",
AuditTrailProduct.Name, "=", string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
"AND", AuditTrailCategory.Category, "=", string.Format("'{0}'", ZalmevikConfig_CATEGORY),
string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
string.IsNullOrEmpty(timeSql) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSql)),
")",
"ORDER BY", AuditTrailEvent.EventTime, "DESC"
);

            // The success path leaves isNormalExit false, which is what lets the finally block
            // send SendResultsEnd.
            SqlConnection conn = null;
            bool isNormalExit = false;
            // One record with fixed metadata is reused for every row sent.
            SqlDataRecord record = CreateDataRecord();
            try
            {
                // The query runs on a separate connection to the audit store database, not on the
                // context connection.
                conn = new SqlConnection(accessRightRestrict.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                conn.Open();
                SqlTrace.Trace(conn, "strSql = {0}", strSql);

                // Results are started before the query runs, so a SqlException from ExecuteReader
                // or Read arrives while IsSendingResults is already true.
                SqlContext.Pipe.SendResultsStart(record);
                using (SqlCommand command = SqlHelper.CreateCommand(conn, strSql))
                {
                    SqlDataReader reader = command.ExecuteReader();
                    try
                    {
                        // Each row is copied into the shared record and sent at once, so no rows
                        // are held in memory.
                        while (reader.Read())
                        {
                            PublishDataRecord(reader, record);
                            SqlContext.Pipe.SendResultsRow(record);
                        }
                    }
                    catch (Exception)
                    {
                        // Cancel runs before the rethrow so the server stops producing the
                        // remaining rows before the reader is closed in finally.
                        command.Cancel();
                        throw;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                // If a result set is already open, the exception is rethrown as it is. Otherwise
                // its number and message are raised as a new error.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    isNormalExit = true; // let the finally block know it's never a normal exit
                    throw;
                }
                else
                {
                    // Re-raise wrapped to ensure it passes through the outer "SendResults" (an inner execution will stream out to result sets because they have an open SendResults Pipe).
                    RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", sqlEx.Number, sqlEx.Message));
                }
            }
            catch(Exception)
            {
                isNormalExit = true; // let the finally block know it's never a normal exit
                throw;                
            }
            finally
            {
                // The connection is closed on success and on failure, since it was opened outside
                // any using block.
                if (conn != null)
                {
                    conn.Close();
                }
                // Output terminator results following successful completion.
                if ((null != SqlContext.Pipe) && (true == SqlContext.Pipe.IsSendingResults) && (false == isNormalExit))
                {
                    SqlContext.Pipe.SendResultsEnd();
                }

            }
        }
        /// <summary>
        /// Raises a severity 16 error whose state is the ErrorState value as a byte. Single quotes
        /// in the message are doubled so the literal stays valid: x's becomes 'x''s'. The command
        /// goes through Pipe.ExecuteAndSend, so the error reaches the caller of the procedure.
        /// </summary>
        private static void RaiseError(ErrorState error, string msg)
        {
            byte intError = (byte)error;
            string strError = intError.ToString();
            string strMsg = string.Format("'{0}'", msg.Replace("'", "''"));
            string strSql = SqlHelper.Build("RAISERROR (", strMsg, ",16,", strError, ")");
            using (SqlCommand command = SqlHelper.CreateCommand(strSql))
            {
               SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        /// Reads each column's metadata from the ColumnAttribute on its enum field. A column
        /// without the attribute is skipped, which would leave the record with fewer fields than
        /// the SELECT has columns.
        /// </summary>
        private static SqlDataRecord CreateDataRecord()
        {
            List<SqlMetaData> metaData = new List<SqlMetaData>();
            Enum[] columns = GetColumns();
            foreach (Enum column in columns)
            {
                // Looks up the enum field whose name is the value's ToString, because attributes
                // sit on the field and not on the value.
                FieldInfo fieldInfo = column.GetType().GetField(column.ToString());
                ColumnAttribute columnAttribute = Attribute.GetCustomAttribute(fieldInfo, typeof(ColumnAttribute)) as ColumnAttribute;
                if (null != columnAttribute)
                {
                    // For Decimal, MaxLength is read as precision and must have a value. Scale is
                    // fixed at 0.
                    if (columnAttribute.Type == SqlDbType.Decimal)
                    {
                        // The built column name is trimmed before it becomes the result column
                        // name.
                        metaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), columnAttribute.Type, (byte)columnAttribute.MaxLength.Value, (byte)0));
                    }
                    else
                    {
                        // With no MaxLength the type-only constructor is used; otherwise the
                        // length is passed as the maximum size.
                        metaData.Add(columnAttribute.MaxLength == null ?
                                        new SqlMetaData(SqlHelper.Build(column).Trim(), columnAttribute.Type) :
                                        new SqlMetaData(SqlHelper.Build(column).Trim(), columnAttribute.Type, columnAttribute.MaxLength.Value));
                    }
                }
            }

            SqlDataRecord record = new SqlDataRecord(metaData.ToArray());
            return record;
        }

        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            // Copies exactly FieldCount values by ordinal, so any reader columns past the record's
            // fields are ignored.
            var n = record.FieldCount;
            object[] values = new object[n];
            for (int i = 0; i < n; i++)
            {
                values[i] = reader[i];
            }

            record.SetValues(values);
        }

        private static Enum[] GetColumns()
        {
            // This order sets the SELECT list, the record metadata and the ordinal map keys, so
            // reordering it changes all three together.
            Enum[] columns = new Enum[]
                                 {
                                     BaseAuditTrailEvent.EventID,
                                     AuditTrailEvent.EventTime,
                                     AuditTrailEvent.Machine,
                                     AuditTrailEvent.Username,
                                     AuditTrailEvent.Parameters,
                                     AuditEventStrings.FormatString
                                 };
            return columns;
        }
        /// <summary>
        /// Maps each position to its column: with the list above, 0 maps to EventID and 1 to
        /// EventTime.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            Dictionary<int, Enum> ordinalToColumn = new Dictionary<int, Enum>();
            var columns = GetColumns();
            for (int i = 0, n = columns.Length; i < n; i++)
            {
                ordinalToColumn[i] = columns[i];
            }
            return ordinalToColumn;
        }

        /// <summary>
        /// Carries the arguments Execute passes as procedure parameters. The audit store id is not
        /// part of it because Execute resolves it itself.
        /// </summary>
        public struct Input
        {
            public string User;
            public string Machine;
            public string TimeSql;
            public int AuditDatabaseId;

            public Input(string user, string machine, string timeSql, int auditDatabaseId)
            {
                User = user;
                Machine = machine;
                TimeSql = timeSql;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Runs as a lazy iterator, so no lookup, connection or query happens until the caller
        /// starts enumerating. It throws if either lookup returns no rows.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            // Stays -1 until both lookups succeed, then takes the store id from the database
            // lookup.
            int auditStoreId = -1;
            int auditDatabaseId = input.AuditDatabaseId;
            Dictionary<int, Enum> ordinalToColumn = GetOrdinalToColumnMap();
            {
                AuditStoreDatabaseGetByIdV1.Output auditStoreDatabaseGetByIdV1Output = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(
                    connectionString,
                    new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
                if (auditStoreDatabaseGetByIdV1Output.Count <= 0)
                {
                    string msg = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
                    throw new Exception(msg);
                }

                // Checks only that the audit store found through the database lookup exists. Its
                // own output is not used further.
                AuditStoreGetByIdV3.Output auditStoreGetByIdV3Output = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(
                    connectionString,
                    new AuditStoreGetByIdV3.Input(auditStoreDatabaseGetByIdV1Output.AuditStoreId));
                if (auditStoreGetByIdV3Output.Count <= 0)
                {
                    string msg = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", auditStoreDatabaseGetByIdV1Output.AuditStoreId);
                    throw new Exception(msg);
                }
                auditStoreId = auditStoreDatabaseGetByIdV1Output.AuditStoreId;
            }

            // The connection and reader are disposed when enumeration ends or when the caller
            // disposes the iterator early.
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var command = SqlHelper.CreateCommand(conn, "ZoneAdminReportEventGet", true))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@user", input.User);
                    command.Parameters.AddWithValue("@machine", input.Machine);
                    command.Parameters.AddWithValue("@timeSql", input.TimeSql);
                    command.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows for which CreateFromQueryRunResult2 returns null are skipped
                            // and not yielded.
                            var output = QueryRun.Output.CreateFromQueryRunResult2(ordinalToColumn, reader);
                            if (output == null) continue;
                            yield return output;
                        }
                    }
                }
            }
        }
    }
}
