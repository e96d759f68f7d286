/*
 * Serves authorization audit events of one Windows category of the suite product, filtered by
 * event IDs, user, machine, time and parameter values, through a SQL CLR stored procedure or a web
 * service wrapper. The stored procedure builds one SELECT that joins the event, event string,
 * parameter, category and product tables. It runs that query on the audit store database found by
 * id and streams each row back through SqlContext.Pipe. The rows go out in a SqlDataRecord whose
 * schema comes from each column's ColumnAttribute. GetColumns fixes the column order shared by the
 * SELECT list, the record schema and the ordinal map, so these three must stay in step. Execute
 * first checks that the audit store database and its store exist, then calls the procedure by name
 * and turns each row into a QueryRun.Output.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Text;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// DirectAuthorizeEventsGet specific sql format
    /// </summary>
    [ContainsStoredProcedure]
    [System.Obsolete("19.73.0.0")]
    public class DirectAuthorizeEventsGet
    {
        #region Fields

        /// <summary>
        /// Product name a row's product must match in the WHERE clause; nameof yields the bare
        /// identifier, so the value is that word plus " Suite".
        /// </summary>
        private const string ZALMEVIK_SUITE_PRODUCTNAME = nameof(Zalmevik) + " " + "Suite";
        /// <summary>
        /// Category name a row's category must match; only events of this one category are
        /// returned.
        /// </summary>
        private const string DZWIN_CATEGORY = "DirectAuthorize - " + "Windows";
        #endregion

        #region Stored Procedure

        /// <summary>
        /// Builds the query text from the arguments, opens the audit store database chosen by
        /// auditDatabaseId and sends every matching row to the caller newest first. A SqlException
        /// raised before results start is reported through RAISERROR, and any other failure is
        /// rethrown.
        /// </summary>
        [SqlProcedure(Name = "DirectAuthorizeEventsGet"), StoredProcedure(
           ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion,
                                           string eventids,
                                           string username,
                                           string machine,
                                           string datetime,
                                           string auditTrailParameterValue,
                                           string auditTrailParameterName,
                                           int auditStoreId,
                                           int auditDatabaseId,
                                           bool exactSearch)
        {
            // Uses the in-process context connection, which is needed later to resolve
            // auditDatabaseId into a connection string for the audit store database.
            var accessRight = new AccessRight("context connection=true");

            var columns = GetColumns();

            // Building query string with list of given columns
            var isFirst = true;
            var builderSqlReaderColumns = new StringBuilder();
            foreach (var col in columns)
            {
                // Two columns are not read from a table: AuditStoreId becomes the auditStoreId
                // argument as a constant, and SessionType becomes a TinyInt constant of
                // SessionType.Windows, each aliased to the column name so the reader ordinals
                // still match GetColumns.
                var colString = (col.ToString() == nameof(Session.AuditStoreId))
                      ? SqlHelper.Build(auditStoreId, "AS", $"[{Session.AuditStoreId}]")
                      : (col.ToString() == nameof(Session.SessionType))
                      ? SqlHelper.Build(SqlHelper.Convert(SqlDbType.TinyInt,
                        SessionType.Windows), "AS", $"[{Session.SessionType}]")
                      : SqlHelper.Build(col);

                // Puts a comma before every column except the first, so the list has no leading or
                // trailing separator.
                if (isFirst)
                {
                    builderSqlReaderColumns.Append(colString);
                    isFirst = false;
                }
                else
                {
                    builderSqlReaderColumns.AppendFormat(",{0}", colString);
                }
            }

            // A null list is treated as empty. Example: "2,abc,10" splits into "2", "abc" and
            // "10", and the filter below keeps "2,10".
            string[] stringEventID = (eventids ?? string.Empty).Split(',');
            int parsedEventID;
            // Only entries that parse as int reach the IN list, which is inserted into the SQL
            // text as it stands.
            var safeEventIds = string.Join(",", stringEventID.Where(id => int.TryParse(id, out parsedEventID)));
            // Checks the raw entries against the text "2"/"10" and "4"/"11". When no parameter
            // value is given, these flags widen the parameter-name condition so that those events
            // are kept.
            var hasEventID2OR = stringEventID.Contains("2") || stringEventID.Contains("10");
            var hasEventID4OR = stringEventID.Contains("4") || stringEventID.Contains("11");

            // An empty ID list becomes "in( NULL )", which no EventID equals, so no rows come
            // back. Rows are ordered by EventTime descending, so the newest come first.
            var query = SqlHelper.Build(
                "SELECT", builderSqlReaderColumns.ToString(), "FROM", typeof(AuditTrailEvent),
                "INNER JOIN", typeof(BaseAuditTrailEvent), "ON", AuditTrailEvent.Id, "=", BaseAuditTrailEvent.Id,
                "INNER JOIN", typeof(AuditTrailEventParameterValues),
                "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,
                "INNER JOIN", typeof(AuditParameter),
                "ON", AuditParameter.AuditEventID, "=", AuditTrailEvent.Id,
                "INNER JOIN", typeof(AuditEventStrings), "ON", AuditEventStrings.Id, "=", BaseAuditTrailEvent.Id,
                "INNER JOIN", typeof(AuditTrailCategory),
                "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                "INNER JOIN", typeof(AuditTrailProduct),
                "ON", AuditTrailProduct.ProductID, "=", AuditTrailCategory.ProductID,
                "WHERE", AuditTrailProduct.Name, "=", $"'{ZALMEVIK_SUITE_PRODUCTNAME}'",
                "AND", AuditTrailCategory.Category, "=", $"'{DZWIN_CATEGORY}'",
                "AND", BaseAuditTrailEvent.EventID, "in(", safeEventIds.Length == 0 ? "NULL" : safeEventIds, ")",
                // To improve query performance, if exactSearch is true will use "=" instead of like only in search pop up dialog
                string.IsNullOrEmpty(username) ? string.Empty :
                exactSearch ? SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(username) + "'") :
                SqlHelper.Build("AND", AuditTrailEvent.Username, "LIKE", "N'" + StringPredicate.EscapeLikeString(username) + "%'"),
                // To improve query performance, if exactSearch is true will use "=" instead of like only in search pop up dialog
                string.IsNullOrEmpty(machine) ? string.Empty :
                exactSearch ? SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'") :
                SqlHelper.Build("AND", AuditTrailEvent.Machine, "LIKE", "N'" + StringPredicate.EscapeLikeString(machine) + "%'"),
                // Since some EventID has special parameters, so it need some special logic for query statement
                string.IsNullOrEmpty(auditTrailParameterValue) ?
                SqlHelper.Build(
                "AND", AuditTrailEventParameterValues.ParameterPosition, "=", AuditParameter.Parameter,
                "AND", "(", AuditParameter.Name, "=", "N'Role'",
                        hasEventID2OR ? SqlHelper.Build("OR", BaseAuditTrailEvent.EventID, "=", "2", "OR", BaseAuditTrailEvent.EventID, "=", "10") : string.Empty,
                        hasEventID4OR ? SqlHelper.Build("OR", BaseAuditTrailEvent.EventID, "=", "4", "OR", BaseAuditTrailEvent.EventID, "=", "11") : string.Empty,
                ")"
                )
                :
                SqlHelper.Build(
                    "AND", AuditTrailEventParameterValues.TextValue, "=", "N'" + StringPredicate.EscapeNormalString(auditTrailParameterValue) + "'",
                    "AND", AuditTrailEventParameterValues.ParameterPosition, "=", AuditParameter.Parameter,
                    "AND", AuditParameter.Name, "=", "N'" + StringPredicate.EscapeNormalString(auditTrailParameterName) + "'"
                ),
                string.IsNullOrEmpty(datetime) ? string.Empty : SqlHelper.Build(
                "AND", StringPredicate.GetFirstSQLString(datetime)), "ORDER BY", AuditTrailEvent.EventTime, "DESC"
                );
            // Despite its name, connected is set only when an exception is rethrown; it tells the
            // finally block not to end the result set.
            SqlConnection conn = null;
            var connected = false;
            // The record is built before the connection opens and is reused for every row; only
            // its values change.
            var record = CreateDataRecord();
            try
            {
                conn = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                conn.Open();
                SqlTrace.Trace(conn, "sql {0} ", query);
                // Sending the result-set header before the reader opens means any later
                // SqlException can no longer be turned into a RAISERROR message.
                SqlContext.Pipe.SendResultsStart(record);
                using (var cmd = SqlHelper.CreateCommand(conn, query))
                {
                    var reader = cmd.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // Copies the current row into the shared record before it is sent; the
                            // ordinals rely on the SELECT list and the record having the same
                            // column order.
                            PublishDataRecord(reader, record);
                            SqlContext.Pipe.SendResultsRow(record);
                        }
                    }
                    catch (System.Exception)
                    {
                        // Cancelling the command before rethrowing means the Close in finally does
                        // not have to read through the remaining rows.
                        cmd.Cancel();
                        throw;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            catch (SqlException err)
            {
                // If already send SendResultsStart to client, can not send error again
                if (SqlContext.Pipe.IsSendingResults)
                {
                    // A result set is already open, so the error is rethrown, and the finally
                    // block skips SendResultsEnd.
                    connected = true;
                    throw;
                }
                // No results were started yet, so the SqlException is sent to the client as a
                // severity 16 error that carries its number and message.
                RaiseError(ErrorState.EmbeddedError, $"{err.Number} - {err.Message}");
            }
            catch (System.Exception)
            {
                connected = true;
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }

                // Closes the result set only on the normal path, or after a SqlException that was
                // reported through RaiseError after results had started.
                if (SqlContext.Pipe.IsSendingResults && !connected)
                {
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        /// <summary>
        /// Sends msg as a severity 16 RAISERROR with the ErrorState byte as the state, run through
        /// the pipe so the client receives it.
        /// </summary>
        private static void RaiseError(ErrorState error, string msg)
        {
            var errorString = ((byte)error).ToString();
            // Doubles single quotes so the message stays one T-SQL literal; for example, it's
            // becomes 'it''s'.
            var messageString = $"'{msg.Replace("'", "''")}'";
            var query = SqlHelper.Build("RAISERROR (", messageString, ",16,", errorString, ")");
            using (var cmd = SqlHelper.CreateCommand(query))
            {
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        private static SqlDataRecord CreateDataRecord()
        {
            // Builds one SqlMetaData per column, in GetColumns order, from the ColumnAttribute on
            // the matching enum field, which is found by reflection.
            var metaList = new List<SqlMetaData>();
            var columns = GetColumns();

            foreach (var value in columns)
            {
                var field = value.GetType().GetField(value.ToString());
                var attr = System.Attribute.GetCustomAttribute(field, typeof(ColumnAttribute)) as ColumnAttribute;

                // A column whose enum field has no ColumnAttribute adds no metadata, so the record
                // has fewer fields than the SELECT list.
                if (attr != null)
                {
                    // You can not pass size parameter to SqlMetaData which type is: XML and certain LOB type
                    if (attr.Type == SqlDbType.Decimal)
                    {
                        // For Decimal, MaxLength is passed as the precision with scale 0. It must
                        // be non-null here, or .Value throws.
                        metaList.Add(new SqlMetaData(SqlHelper.Build(value).Trim(), attr.Type,
                        (byte)attr.MaxLength.Value, 0));
                    }
                    else
                    {
                        // Uses the sized constructor only when MaxLength is set; otherwise the
                        // type's default size is used.
                        metaList.Add(attr.MaxLength != null
                        ? new SqlMetaData(SqlHelper.Build(value).Trim(), attr.Type, attr.MaxLength.Value)
                        : new SqlMetaData(SqlHelper.Build(value).Trim(), attr.Type));
                    }
                }
            }

            var record = new SqlDataRecord(metaList.ToArray());
            return record;
        }

        /// <summary>
        /// Copies the first FieldCount columns of the current reader row into the record by
        /// ordinal; reader columns past FieldCount are ignored.
        /// </summary>
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            var count = record.FieldCount;
            var values = new object[count];
            for (var i = 0; i < count; i++)
            {
                values[i] = reader[i];
            }
            record.SetValues(values);
        }
        #endregion Stored Procedure

        #region Helper Functions

        /// <summary>
        /// Returns array of columns to get
        /// </summary>
        private static System.Enum[] GetColumns()
        {
            // Returns a new array on each call, so callers may not share changes to it. The order
            // here decides both the SELECT list and the result schema.
            System.Enum[] columns = new System.Enum[]{
                BaseAuditTrailEvent.EventID, AuditTrailEvent.SessionID, Session.SessionType,
                AuditTrailEvent.EventTime, AuditTrailEvent.Machine, AuditTrailEvent.Username,
                AuditTrailEvent.UserSid, AuditTrailEvent.Parameters, AuditEventStrings.FormatString,
                AuditTrailEvent.ProcessSessionId, AuditTrailEvent.UniqueId, Session.AuditStoreId,
                AuditTrailEventParameterValues.TextValue};

            return columns;
        }

        /// <summary>
        /// Return dictionary that maps column ordinals to column enum type
        /// </summary>
        private static Dictionary<int, System.Enum> GetOrdinalToColumnMap()
        {
            // Maps position i to the column at index i in GetColumns, which matches the reader
            // ordinal of the same column in the procedure's result. For example, 0 maps to EventID
            // and 12 maps to TextValue.
            var map = new Dictionary<int, System.Enum>();
            var columns = GetColumns();
            for (int i = 0, size = columns.Length; i < size; i++)
            {
                map[i] = columns[i];
            }

            return map;
        }

        /// <summary>
        /// Web Service API
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            // Execute is an iterator, so nothing here runs, including the two lookups and their
            // exceptions, until the caller starts enumerating.
            var oldVersion = -1;
            var auditDatabaseId = input.AuditDatabaseId;
            var ordinalToColumnMap = GetOrdinalToColumnMap();

            var auditDatabaseOutput = AuditStoreDatabaseGetByIdV1.ExecuteNonQuery(connectionString,
            new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
            // A lookup with no rows throws at once, with the missing audit store database id in
            // the message.
            if (auditDatabaseOutput.Count <= 0)
            {
                var message = $"Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {auditDatabaseId}";
                throw new System.Exception(message);
            }

            // Get AuditStore by AuditStoreId
            var auditStoreOutput = AuditStoreGetByIdV3.ExecuteNonQuery(connectionString,
            new AuditStoreGetByIdV3.Input(auditDatabaseOutput.AuditStoreId));
            // Also throws when the audit store that the database points to cannot be found.
            if (auditStoreOutput.Count <= 0)
            {
                var message = $"Failed to get Audit Store information from Audit Server. The Audit Store id is: {auditDatabaseOutput.AuditStoreId}";
                throw new System.Exception(message);
            }

            // The store id taken from the database lookup, not anything from input, is the value
            // passed as the procedure's store id.
            oldVersion = auditDatabaseOutput.AuditStoreId;
            // The connection and reader stay open while the caller enumerates and are disposed
            // when enumeration ends or the enumerator is disposed.
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = SqlHelper.CreateCommand(connection, "DirectAuthorizeEventsGet", true))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // Null strings are sent as empty strings, which the procedure treats as "no
                    // filter" for user, machine, time and parameter value.
                    command.Parameters.AddWithValue("eventids", input.EventID ?? string.Empty);
                    command.Parameters.AddWithValue("@username", input.UserName ?? string.Empty);
                    command.Parameters.AddWithValue("@machine", input.MachineName ?? string.Empty);
                    command.Parameters.AddWithValue("@datetime", input.Datetime ?? string.Empty);
                    command.Parameters.AddWithValue("@auditTrailParameterValue", input.AuditTrailParameterValue ?? string.Empty);
                    command.Parameters.AddWithValue("@auditTrailParameterName", input.AuditTrailParameterName ?? string.Empty);
                    command.Parameters.AddWithValue("@AuditStoreId", oldVersion);
                    command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);
                    command.Parameters.AddWithValue("@exactSearch", input.ExactSearch);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows for which CreateFromQueryRunResult returns null are skipped and
                            // not yielded.
                            var output = QueryRun.Output.CreateFromQueryRunResult(ordinalToColumnMap, reader);
                            if (output != null)
                            {
                                yield return output;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Input Types

        /// <summary>
        /// Carries the web service filter values into Execute.
        /// </summary>
        public struct Input
        {
            public string EventID;
            public string UserName;
            public string MachineName;
            public string Datetime;
            public string AuditTrailParameterValue;
            public string AuditTrailParameterName;
            public int AuditDatabaseId;
            public bool ExactSearch;

            /// <summary>
            /// The first argument is stored as EventID and should hold the comma-separated event ID
            /// list. Note that the parameter name comes before the parameter value in the argument
            /// order.
            /// </summary>
            public Input(string sessionId, string username, string machinename, string datetime, string
            auditTrailParameterName, string auditTrailParameterValue, int auditDatabaseId, bool exactSearch)
            {
                EventID = sessionId;
                UserName = username;
                MachineName = machinename;
                AuditTrailParameterValue = auditTrailParameterValue;
                AuditTrailParameterName = auditTrailParameterName;
                Datetime = datetime;
                AuditDatabaseId = auditDatabaseId;
                ExactSearch = exactSearch;
            }
        }
        #endregion
    }
}
