/*
 * Implements a stored procedure that reports which user names, or which machine names, show
 * privileged activity in one audit store database. It also gives clients a way to call it. On the
 * server side it checks the client version and audit rights, then builds one SQL text. That text
 * is a UNION of three DISTINCT selects: Windows events, sudo and dzdo commands, and audit trail
 * events. It runs the text on a separate connection and streams a one-column result through
 * SqlContext.Pipe. GetColumns decides that single column, and both the server-side result record
 * and the client-side ordinal map are built from it. On the client side, Execute resolves the
 * audit store id and then enumerates the procedure's rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [ContainsStoredProcedure]
    public class GroupByPrivilegedActivityReportQueryV2
    {
        /// <summary>
        /// Carries its own single quotes because it is spliced straight into the SQL text as a
        /// literal and compared against DesktopInfo.DesktopName.
        /// </summary>
        private const string defaultDesktop = "'Default'";

        /// <summary>
        /// gets the columns used based on grouping
        /// </summary>
        /// <param name="groupBy"></param>
        /// <returns></returns>
        private static Enum[] GetColumns(string groupBy)
        {
            // The comparison is exact and case-sensitive, so only "User" selects UserName. "user",
            // null or any other value falls through to MachineName.
            return (groupBy == "User") ? new Enum[] { Session.UserName } : new Enum[] { Session.MachineName };
        }

        /// <summary>
        /// The steps run in a fixed order: version check, access check, SQL assembly, then
        /// streaming rows. The groupBy value must match the column choice in GetColumns, because
        /// the record template and each select list are both derived from the same "User"
        /// comparison.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user"), SqlProcedure(Name = "GroupByPrivilegedActivityReportQueryV2")]
        public static void StoredProcedure(
        string clientVersion,
        string user,
        string machine,
        string timeSqlWashEvent,
        string timeSqlCommand,
        string timeSqlAuditEvent,
        string eventType,
        string groupBy,
        int auditStoreId,
        int auditDatabaseId)
        {
            // Runs before any rights lookup, so a call with an unaccepted client version does no
            // further work.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // create the access right object
            AccessRight ar = new AccessRight("context connection=true");
            // When audit rights are missing, the caller gets a severity 16 RAISERROR and no result
            // set.
            if (!ar.CanPerformAudit)
            {
                // This value is placed in the state argument of RAISERROR, so callers can tell
                // this denial apart from errors raised through RaiseError.
                byte access_denied_error = 127;
                string expectedCommand = string.Format(CultureInfo.InvariantCulture, "RAISERROR('{0}',16,{1})", "Access Denied", access_denied_error);
                using (SqlCommand command = SqlHelper.CreateCommand(expectedCommand))
                {
                    SqlContext.Pipe.ExecuteAndSend(command);
                }
                // Returning here skips SendResultsStart, so the Pipe never enters the sending
                // state for a denied caller.
                return;
            }

            //prepare auditwhereclause
            string winSQLAndString = ar.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(WindowsAudit), false);
            // Each pair asks for the read-right clause of one audit type. The forms built with
            // false feed the WHERE of the Windows and Unix branches. The forms built with true are
            // combined below for the audit trail branch.
            string unixSQLAndString = ar.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(UnixAudit), false);
            string winSQLString = ar.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(WindowsAudit), true);
            string unixSQLString = ar.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(UnixAudit), true);
            // Wraps both clauses in parentheses so the OR between them stays inside the audit
            // trail branch's WHERE condition.
            string AuditTrailWhereClause = "(" + winSQLString + "OR" + unixSQLString + ")";

            //prepare eventType filter
            string eventTypesStr = AuditEventGetEvent.BuildAuditTrailEventGroupSql(eventType);

            // SQL command that retrieves the data.
            string commandString = SqlHelper.Build(
                "(SELECT",
                "DISTINCT",
                (groupBy == "User") ? SqlHelper.Build(Session.UserName) : SqlHelper.Build(Session.MachineName),
                "FROM",
                typeof(WashEvent),
                "INNER JOIN", typeof(Session), "WITH (NOLOCK)",
                "ON", Session.SessionId, "=",
                WashEvent.SessionId,
                "INNER JOIN", typeof(DesktopInfo),
                "ON", WashEvent.DesktopGuid, "=",
                DesktopInfo.DesktopGuid,
                "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId",
                "LEFT OUTER JOIN Status ON Session.SessionId = Status.SessionId",
                "WHERE",
                winSQLAndString,
                "AND", WashEvent.Event, "IN (1, 3, 4, 12)",
                "AND", DesktopInfo.DesktopName, "<>", defaultDesktop,
                string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                string.IsNullOrEmpty(timeSqlWashEvent) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlWashEvent)),
                ")",

                "UNION",

                "(SELECT",
                "DISTINCT",
                (groupBy == "User") ? SqlHelper.Build(Session.UserName) : SqlHelper.Build(Session.MachineName),
                "FROM",
                typeof(Command),
                "INNER JOIN", typeof(Session), "WITH (NOLOCK)",
                "ON", Session.SessionId, "=",
                Command.SessionId,
                "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId",
                "LEFT OUTER JOIN Status ON Session.SessionId = Status.SessionId",
                "WHERE",
                unixSQLAndString,
                "AND",
                "(", Command.Command, "LIKE", "N'dzdo %'",
                "OR", Command.Command, "LIKE", "N'sudo %')",
                string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                string.IsNullOrEmpty(timeSqlCommand) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlCommand)),
                ")",

                "UNION",

                "(SELECT",
                "DISTINCT",
                (groupBy == "User") ? SqlHelper.Build(AuditTrailEvent.Username) : SqlHelper.Build(AuditTrailEvent.Machine),
                "FROM",
                typeof(AuditTrailEvent),
                "INNER JOIN", typeof(BaseAuditTrailEvent),
                "ON", BaseAuditTrailEvent.Id, "=",
                AuditTrailEvent.Id,
                "INNER JOIN", typeof(AuditTrailCategory),
                "ON", AuditTrailCategory.UniqueID, "=",
                BaseAuditTrailEvent.CategoryID,
                "INNER JOIN", typeof(BaseAuditEventGroup),
                "ON (", BaseAuditEventGroup.Category, "=",
                AuditTrailCategory.Category,
                "AND", BaseAuditEventGroup.EventID, "=",
                BaseAuditTrailEvent.EventID, ")",
                "WHERE",
                AuditTrailWhereClause,
                string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                string.IsNullOrEmpty(timeSqlAuditEvent) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlAuditEvent)),
                string.IsNullOrEmpty(eventType) ? string.Empty : eventTypesStr, ")");

            // Declared outside the try so the finally block can close it even when opening or
            // querying fails.
            SqlConnection con = null;
            // Set only when an exception is rethrown, so the finally block does not end a result
            // set that is being aborted.
            bool fErrorRaised = false;
            // A single record instance is reused for every row. Its one column comes from the same
            // GetColumns choice as the select lists.
            SqlDataRecord recordTemplate = CreateDataRecord(groupBy);

            try
            {
                // The query runs on a normal connection to the audit store database resolved by
                // id, not on the context connection. Results therefore have to be copied into the
                // Pipe row by row.
                con = new SqlConnection(ar.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                con.Open();

                // Records the full generated SQL, which helps when one of the spliced where
                // clauses yields an unexpected statement.
                SqlTrace.Trace(con, "strSql = {0}", commandString);

                // start sending the result
                SqlContext.Pipe.SendResultsStart(recordTemplate);

                // The result set is already open on the Pipe before the query runs, so any failure
                // from here on lands in the IsSendingResults branch of the handler below.
                using (SqlCommand command = SqlHelper.CreateCommand(con, commandString))
                {
                    SqlDataReader reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // Copies the current reader row into the shared template, and then the
                            // same template is sent as one row.
                            PublishDataRecord(reader, recordTemplate, con);
                            SqlContext.Pipe.SendResultsRow(recordTemplate);
                        }
                    }
                    catch (Exception)
                    {
                        // Cancels the running command before the reader is closed in finally, so
                        // closing does not wait to drain the rest of the results.
                        command.Cancel();
                        throw;
                    }
                    finally
                    {
                        // Runs on success and failure, so the reader is always closed before the
                        // command is disposed.
                        reader.Close();
                    }
                }

            } 
            catch (SqlException se)
            {
                // Once results have started, a RAISERROR sent through the Pipe cannot be sent
                // mid-stream. The exception is rethrown instead and flagged so SendResultsEnd is
                // skipped.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    fErrorRaised = true;
                    throw;
                }

                // Before any result set exists, the SQL error is turned into a RAISERROR whose
                // text is the number and message. For example, error 208 "Invalid object name"
                // becomes "208 - Invalid object name".
                RaiseError(ErrorState.EmbeddedError, string.Format(CultureInfo.InvariantCulture, "{0} - {1}", se.Number, se.Message));
            }
            catch (Exception)
            {
                // Any non-SQL exception is rethrown unchanged. It is flagged so the finally block
                // leaves the open result set unfinished.
                fErrorRaised = true;
                throw;
            }
            finally
            {
                // The connection can be null when building the connection string or constructing
                // the connection throws.
                if (con != null)
                {
                    con.Close();
                }

                // The result set is ended only on the normal path. It is skipped when the Pipe
                // never started sending, as on the denied path or an early SqlException, and when
                // an error was rethrown.
                if (SqlContext.Pipe.IsSendingResults && !fErrorRaised)
                {
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        /// <summary>
        /// Raise an SQL error.
        /// </summary>
        /// <param name="error"></param>
        /// <param name="msg"></param>
        private static void RaiseError(ErrorState error, string msg)
        {
            // The ErrorState number becomes the third RAISERROR argument, the state, while
            // severity is fixed at 16.
            int errorCode = (int)error;
            string sSeverityLevel = errorCode.ToString(CultureInfo.InvariantCulture);
            // Doubles single quotes so the message stays one literal. For example, the message
            // it's becomes 'it''s'.
            string strErrorText = string.Format(CultureInfo.InvariantCulture, "'{0}'", msg.Replace("'", "''"));
            string executionString = SqlHelper.Build("RAISERROR (", strErrorText, ",16,", sSeverityLevel, ")");
            using (SqlCommand command = SqlHelper.CreateCommand(executionString))
            {
                // ExecuteAndSend runs on the context connection, so the error reaches the caller
                // of the stored procedure.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        /// Create a SqlDataRecord that will be used to store the result
        /// </summary>
        /// <param name="groupBy"></param>
        /// <returns></returns>
        private static SqlDataRecord CreateDataRecord(string groupBy)
        {
            // Builds the result schema from the ColumnAttribute on each enum field that GetColumns
            // returns. An enum field without the attribute is left out of the record.
            List<SqlMetaData> lstMetaData = new List<SqlMetaData>();

            Enum[] allColumns = GetColumns(groupBy);

            foreach (Enum column in allColumns)
            {
                // Looks up the enum member as a field by its name, because the column's SQL type
                // and length are stored as an attribute on that field.
                System.Reflection.FieldInfo info = column.GetType().GetField(column.ToString());

                ColumnAttribute attribute = Attribute.GetCustomAttribute(info, typeof(ColumnAttribute)) as ColumnAttribute;
                if (attribute != null)
                {
                    if (attribute.Type == SqlDbType.Decimal)
                    {
                        // For Decimal columns, MaxLength is used as the precision with a scale of
                        // 0, and it must have a value here. For example, a MaxLength of 18 gives
                        // decimal(18,0).
                        lstMetaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type, (byte)(attribute.MaxLength.Value), 0));
                    }
                    else
                    {
                        // Other types take the length only when the attribute declares one.
                        // Otherwise the type-only SqlMetaData constructor is used.
                        lstMetaData.Add(attribute.MaxLength.HasValue ? new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type, attribute.MaxLength.Value) : new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type));
                    }
                }
            }

            SqlDataRecord record = new SqlDataRecord(lstMetaData.ToArray());
            return record;
        }

        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record, SqlConnection conn)
        {
            // The record's field count drives the copy, so the reader must return at least that
            // many columns, in the same order as GetColumns.
            int numField = record.FieldCount;
            SqlTrace.Trace(conn, "numRecordField = {0}", numField);

            // get the value from the datareader
            object[] values = new object[numField];
            for (int iRecord = 0; iRecord < numField; iRecord++)
            {
                values[iRecord] = reader[iRecord];
                // GetType is called on each value, so a database null shows up as DBNull in the
                // trace.
                SqlTrace.Trace(conn, "iRecord={0} value={1} type={2}", iRecord, values[iRecord], values[iRecord].GetType());
            }

            // SetValues overwrites the whole shared template, so no data from the previous row
            // remains.
            record.SetValues(values);
        }

        /// <summary>
        /// Gets the dictionary that maps ordinal to column.
        /// </summary>
        /// <returns></returns>
        private static Dictionary<Int32, Enum> GetOrdinalToColumnMap(string groupBy)
        {
            // Maps reader ordinals to column enums for the client side. Here it always has a
            // single entry, 0 → UserName or 0 → MachineName.
            Dictionary<Int32, Enum> ordinalToColumnMap = new Dictionary<int, Enum>();
            
            Enum[] orderedColumns = GetColumns(groupBy);

            int numColumn = orderedColumns.Length;
            for (int i = 0; i < numColumn; ++i)
            {
                ordinalToColumnMap[i] = orderedColumns[i];
            }
            return ordinalToColumnMap;
        }

        /// <summary>
        /// Input for GroupByPrivilegedActivityReportQuery.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The fields mirror the stored procedure's parameters except clientVersion and
            /// auditStoreId. The store id is resolved in Execute from AuditDatabaseId.
            /// </summary>
            public String User;
            public String Machine;
            public String TimeSqlWashEvent;
            public String TimeSqlCommand;
            public String TimeSqlAuditEvent;
            public String EventType;
            public String GroupBy;
            public Int32 AuditDatabaseId;
            public Input(String user, String machine, String timeSqlWashEvent, String timeSqlCommand, String timeSqlAuditEvent, String eventType, String groupBy, Int32 auditDatabaseId)
            {
                this.User = user;
                this.Machine = machine;
                this.TimeSqlWashEvent = timeSqlWashEvent;
                this.TimeSqlCommand = timeSqlCommand;
                this.TimeSqlAuditEvent = timeSqlAuditEvent;
                this.EventType = eventType;
                this.GroupBy = groupBy;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Execute the GroupByPrivilegedActivityReportQueryV2 SP and return results via a <see cref="QueryRun.Output"/> enumerator.
        /// </summary>
        /// <param name="connectionString">The connection string to run the query on.</param>
        /// <param name="input">The input containing values for all the parameter to the stored procedure.</param>
        /// <returns>A <see cref="QueryRun.Output"/> enumerator for the results of executing the query.</returns>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, GroupByPrivilegedActivityReportQueryV2.Input input)
        {
            // Because the method uses yield return, none of the body runs until the caller starts
            // enumerating. That includes both lookups and the exceptions they throw.
            Int32 auditStoreId = -1;
            Int32 auditDatabaseId = input.AuditDatabaseId;

            Dictionary<Int32, Enum> ordinalToColumnMap = GetOrdinalToColumnMap(input.GroupBy);

            //Get the AuditStoreId
            var auditStoreDatabaseResult = AuditStoreDatabaseGetByIdV1.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
            // A count of zero means the audit database id was not found. The store id is needed
            // before the procedure can be called.
            if (auditStoreDatabaseResult.Count <= 0)
            {
                string errorMessage = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
                throw new Exception(errorMessage);
            }
            // Confirms that the owning audit store exists. Only the store id from the database
            // lookup is passed on.
            var auditStoreResult = AuditStoreGetByIdV3.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(auditStoreDatabaseResult.AuditStoreId));
            if (auditStoreResult.Count <= 0)
            {
                string errorMessage = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", auditStoreDatabaseResult.AuditStoreId);
                throw new Exception(errorMessage);
            }
            auditStoreId = auditStoreDatabaseResult.AuditStoreId;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Opens its own connection, which stays open for as long as the caller keeps
                // enumerating the results.
                using (SqlCommand RunQuery = SqlHelper.CreateCommand(connection, "GroupByPrivilegedActivityReportQueryV2", true))
                {
                    RunQuery.CommandType = CommandType.StoredProcedure;

                    RunQuery.Parameters.AddWithValue("@user", input.User);
                    RunQuery.Parameters.AddWithValue("@machine", input.Machine);
                    RunQuery.Parameters.AddWithValue("@timeSqlWashEvent", input.TimeSqlWashEvent);
                    RunQuery.Parameters.AddWithValue("@timeSqlCommand", input.TimeSqlCommand);
                    RunQuery.Parameters.AddWithValue("@timeSqlAuditEvent", input.TimeSqlAuditEvent);
                    RunQuery.Parameters.AddWithValue("@eventType", input.EventType);
                    RunQuery.Parameters.AddWithValue("@groupby", input.GroupBy);
                    RunQuery.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    RunQuery.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

                    using (SqlDataReader reader = RunQuery.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The ordinal map must match the column chosen by the same GroupBy
                            // value. A null result skips that row rather than ending the
                            // enumeration.
                            QueryRun.Output output = QueryRun.Output.CreateFromQueryRunResult2(ordinalToColumnMap, reader);
                            if (null == output)
                            {
                                continue;
                            }

                            yield return output;
                        }
                    }
                }
            }
        }
    }
}
