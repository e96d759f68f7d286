/*
 * Returns one representative row per group of "DirectAuthorize - Windows" audit events, in two
 * halves. StoredProcedure runs inside SQL Server. It checks the caller's GROUP BY text, builds a
 * query that keeps the row with the smallest UniqueId in each group, runs it against the audit
 * store database chosen by id, and streams the rows back through SqlContext.Pipe. Execute is the
 * client side: it confirms that the audit store database and its audit store exist, calls the
 * procedure by name, and turns each returned row into a QueryRun.Output. GetColumns sets one
 * column order, and the SELECT list, the result record's metadata and the ordinal map all follow
 * it.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;

using Microsoft.SqlServer.Server;


using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
#endregion

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [Obsolete("19.73.0.0")]
    [ContainsStoredProcedure]
    public class GroupByDirectAuthorizeEvents
    {
	/// <summary>
	/// Both constants are placed inside single quotes as literals in the WHERE clause; they contain
	/// no quote characters, so they need no escaping.
	/// </summary>
	private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
	private const string DZWIN_CATEGORY = "DirectAuthorize - Windows";

	/// <summary>
	/// Execute calls the procedure by this registered name.
	/// </summary>
	[SqlProcedure(Name = "GroupByDirectAuthorizeEvents")]
	[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
        public static void StoredProcedure(string clientVersion,
                                           string groupBy,
					   int auditStoreId,
                                           int auditDatabaseId)
        {
            // groupBy is pasted into the SQL text rather than passed as a parameter, so it is
            // checked first; if it fails, the error is raised and no result set is started.
            if (!IsSafeGroupBy(groupBy))
            {
                RaiseError(ErrorState.EmbeddedError, "Invalid group by expression.");
                return;
            }

            // Built over the context connection; used below to turn auditDatabaseId into a
            // connection string for that audit store database.
            AccessRight accessRight = new AccessRight("context connection=true");

            Enum[] columns = GetColumns();

            bool first = true;
            StringBuilder sb = new StringBuilder();
            foreach (Enum column in columns)
            {
                // SessionType is not read from the table; it is emitted as a TINYINT constant for
                // Windows, aliased [SessionType], so every row reports a Windows session.
                string c = column.ToString() == Session.SessionType.ToString() ? 
                    SqlHelper.Build(SqlHelper.Convert(SqlDbType.TinyInt, SessionType.Windows), "AS", string.Format("[{0}]", Session.SessionType.ToString())) :
                    SqlHelper.Build(column);
                // Joins the column expressions with commas and no leading comma, giving
                // "Machine,Username,constant" in GetColumns order.
                if (first)
                {
                    sb.Append(c);
                    first = false;
                }
                else
                    sb.AppendFormat(",{0}", c);
            }

            // The inner query finds the smallest UniqueId in each group among events whose
            // category and product match the two constants; the outer query then returns the full
            // columns for just those ids.
            string sql = SqlHelper.Build("SELECT", sb.ToString(),
                "FROM", typeof(AuditTrailEvent),
                "WHERE", AuditTrailEvent.UniqueId,
                "IN", "(SELECT MIN(", AuditTrailEvent.UniqueId, ")",
                "FROM", typeof(AuditTrailEvent),
                "INNER JOIN", typeof(BaseAuditTrailEvent),
                    "ON", AuditTrailEvent.Id, "=", BaseAuditTrailEvent.Id,
                "INNER JOIN", typeof(AuditTrailCategory),
                    "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                "INNER JOIN", typeof(AuditTrailProduct),
                    "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
                "WHERE", AuditTrailProduct.Name, "=", string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                    "AND", AuditTrailCategory.Category, "=", string.Format("'{0}'", DZWIN_CATEGORY),
                "GROUP BY", groupBy,
                ")"
            );

            SqlConnection connection = null;
            // Set when an exception is rethrown, so finally skips SendResultsEnd; an open result
            // set cannot be ended normally at that point.
            bool hasExceptionInSending = false;

            // The metadata is built once; the same record is refilled and sent for each row.
            SqlDataRecord record = CreateDataRecord();

            try
            {
                connection = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                connection.Open();

                // The result set is started before the query runs, so the caller gets the column
                // metadata even when no rows match.
                SqlContext.Pipe.SendResultsStart(record);

                using (SqlCommand command = SqlHelper.CreateCommand(connection, sql))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    try
                    {
                        while (reader.Read())
                        {
                            PublishDataRecord(reader, record);

                            SqlContext.Pipe.SendResultsRow(record);
                        }
                    }
                    catch (Exception)
                    {
                        // Cancelling before the rethrow lets the reader close without reading the
                        // rows that remain.
                        command.Cancel();
                        throw;
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                // Once results are streaming, a RAISERROR cannot be sent through the pipe, so the
                // exception is rethrown. Before that point, for example when the connection fails
                // to open, it is reported as "number - message".
                if (SqlContext.Pipe.IsSendingResults)
                {
                    hasExceptionInSending = true;
                    throw;
                }

                RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", sqlEx.Number, sqlEx.Message));
            }
            catch (Exception)
            {
                // Any other failure propagates as-is, and the flag keeps finally from ending the
                // result set.
                hasExceptionInSending = true;
                throw;
            }
            finally
            {
                if (connection != null)
                    connection.Close();

                // Can't send result set twice.
                if (SqlContext.Pipe.IsSendingResults && !hasExceptionInSending)
                    SqlContext.Pipe.SendResultsEnd();
            }
        }

        /// <summary>
        /// Allows only letters, digits, brackets, dots, commas, underscores and spaces. "[Machine],
        /// [Username]" passes; "Machine;DROP" fails on ';'. Null or empty input counts as
        /// acceptable.
        /// </summary>
        private static bool IsSafeGroupBy(string groupBy)
        {
            if (string.IsNullOrEmpty(groupBy))
                return true;

            foreach (char ch in groupBy)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '[' && ch != ']' && ch != '.' && ch != ',' && ch != '_' && ch != ' ')
                    return false;
            }
            return true;
        }

        private static void RaiseError(ErrorState error, string msg)
        {
            // The byte value of the ErrorState becomes RAISERROR's third argument, the state; the
            // severity is fixed at 16.
            string level = ((byte)error).ToString();
            // Doubles embedded quotes so the message stays one literal: it's becomes 'it''s'.
            string message = string.Format("'{0}'", msg.Replace("'", "''"));
            string sql = SqlHelper.Build("RAISERROR (", message, ",16,", level, ")");

            using ( SqlCommand command = SqlHelper.CreateCommand(sql) )
            {
                // Sends the error to the calling session through the pipe.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        /// Builds one SqlMetaData per column from the ColumnAttribute on its enum field, named by
        /// the trimmed SqlHelper.Build text. An enum value without the attribute gets no metadata.
        /// </summary>
        private static SqlDataRecord CreateDataRecord()
        {
            List<SqlMetaData> columns = new List<SqlMetaData>();

            Enum[] availableColumns = GetColumns();

            foreach (Enum uiColumn in availableColumns)
            {
                FieldInfo field = uiColumn.GetType().GetField(uiColumn.ToString());
                ColumnAttribute column = Attribute.GetCustomAttribute(field, typeof(ColumnAttribute)) as ColumnAttribute;
                if (column != null)
                {
                    if (column.Type == SqlDbType.Decimal)
                    {
                        // For Decimal, MaxLength is used as the precision with a scale of 0, so
                        // MaxLength must be set for decimal columns.
                        columns.Add(new SqlMetaData(SqlHelper.Build(uiColumn).Trim(), column.Type, (byte)(column.MaxLength.Value), 0));
                    }
                    else
                    {
                        // Other types carry MaxLength when it is present, and otherwise use the
                        // type alone.
                        columns.Add(column.MaxLength.HasValue
                                    ? new SqlMetaData(SqlHelper.Build(uiColumn).Trim(), column.Type, column.MaxLength.Value)
                                    : new SqlMetaData(SqlHelper.Build(uiColumn).Trim(), column.Type));
                    }
                }
            }

            SqlDataRecord record = new SqlDataRecord(columns.ToArray());
            return record;
        }

        /// <summary>
        /// Copies values by position, which works only because the SELECT list and the record
        /// metadata both follow GetColumns order; the reader must supply at least FieldCount
        /// columns.
        /// </summary>
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            int count = record.FieldCount;
            object[] values = new object[count];
            for (int ordinal = 0; ordinal < count; ordinal++)
            {
                values[ordinal] = reader[ordinal];
            }

            record.SetValues(values);
        }

        /// <summary>
        /// This order drives the SELECT list, the result metadata and GetOrdinalToColumnMap, so
        /// reordering it changes all three.
        /// </summary>
        private static Enum[] GetColumns()
        {
            return new Enum[] { AuditTrailEvent.Machine, AuditTrailEvent.Username, Session.SessionType };

        }

        /// <summary>
        /// Maps each result position to its column: 0 to Machine, 1 to Username, 2 to SessionType.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            Dictionary<int, Enum> map = new Dictionary<int, Enum>();
            Enum[] columns = GetColumns();
            int length = columns.Length;
            for (int ordinal = 0; ordinal < length; ordinal++)
            {
                map[ordinal] = columns[ordinal];
            }
            return map;
        }

        /// <summary>
        /// Arguments for Execute; AuditDatabaseId picks the audit store database whose events are
        /// grouped.
        /// </summary>
        public struct Input
        {
            public string GroupBy;
            public int AuditDatabaseId;

            public Input(
                string groupBy,
                int auditDatabaseId
            )
            {
                this.GroupBy = groupBy;
                this.AuditDatabaseId = auditDatabaseId;
            }

        }

        /// <summary>
        /// An iterator: the lookups, the connection and any exceptions happen only when the caller
        /// starts enumerating.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString,
                                                           Input input)
        {
            // A placeholder that is overwritten once both lookups succeed.
            int auditStoreId = -1;
            int auditDatabaseId = input.AuditDatabaseId;

            Dictionary<int, Enum> ordinalToColumnMap = GetOrdinalToColumnMap();

            // Get Audit Store Database
            AuditStoreDatabaseGetByIdV1.Output auditStoreDb = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(connectionString,
                new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
            // A Count of zero means no database with that id, so the call fails before any query
            // is sent.
            if (auditStoreDb.Count <= 0)
            {
                string msg = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
                throw new Exception(msg);
            }

            // Get Audit Store
            AuditStoreGetByIdV3.Output auditStore = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(connectionString,
                new AuditStoreGetByIdV3.Input(auditStoreDb.AuditStoreId));
            if (auditStore.Count <= 0)
            {
                string msg = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", auditStoreDb.AuditStoreId);
                throw new Exception(msg);
            }
            // The store id comes from the database record, which the second lookup confirmed
            // exists.
            auditStoreId = auditStoreDb.AuditStoreId;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = SqlHelper.CreateCommand(connection, "GroupByDirectAuthorizeEvents", true)) 
                {
                   command.CommandType = CommandType.StoredProcedure;
                    // Passes the same values StoredProcedure receives, matched by parameter name.
                    command.Parameters.AddWithValue("@groupby", input.GroupBy);
                    command.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows that CreateFromQueryRunResult turns into null are skipped
                            // rather than yielded.
                            QueryRun.Output queryRun = QueryRun.Output.CreateFromQueryRunResult(ordinalToColumnMap, reader);
                            if (queryRun == null)
                                continue;
                            yield return queryRun;
                        }
                    }
                }
            }
        }
    }
}
