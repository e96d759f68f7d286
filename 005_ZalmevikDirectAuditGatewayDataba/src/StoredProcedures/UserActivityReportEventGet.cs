/*
 * Returns one user-activity report for a single audit database by merging command rows and event
 * rows into one result, and offers a client-side wrapper that runs it. The stored procedure first
 * checks the client version and the caller's audit right. It then builds a UNION query whose two
 * branches use separate audit-trail filters plus optional user, machine and time predicates, and
 * streams each row back through the SQL pipe in a record reused for every row. The record's
 * columns and the client's ordinal map both come from GetColumns, so that list must stay in the
 * same positional order as both select lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [ContainsStoredProcedure]
    public class UserActivityReportEventGet
    {
        /// <summary>
        /// Columns are matched by position across the UNION, so these six must line up with
        /// GetCommandSelectList. SystemTime goes through BigIntToDateTimeFunction and is aliased
        /// ActivityTime, the name the final ORDER BY uses for both branches.
        /// </summary>
        private static string GetWashEventSelectList()
        {
            string selectList =
                "Session.UserName,Session.MachineName, dbo.BigIntToDateTimeFunction(WashEvent.SystemTime) AS ActivityTime, WashEvent.Module, WashEvent.Text, WashEvent.Event";
            return selectList;
        }

        /// <summary>
        /// The command branch has no text or event code, so positions 5 and 6 are filled with a
        /// literal marker string and a tinyint zero to match the event branch's Text and Event
        /// columns.
        /// </summary>
        private static string GetCommandSelectList()
        {
            string selectList =
                "Session.UserName,Session.MachineName, Command.Time AS ActivityTime, Command.Command, '$unix-command$' AS col1, Convert(tinyint, 0) AS col2";
            return selectList;
        }

        /// <summary>
        /// Only clientVersion, user, machine, the two time fragments and auditDatabaseId are read
        /// below; empty user, machine or time strings add no filter.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "UserActivityReportEventGet")]
        public static void StoredProcedure(string clientVersion, string user, string machine, string timeSqlWashEvent,
            string timeSqlCommand, int auditStoreId, int auditDatabaseId)
        {
            // The version check runs before any access check or query is built.
            StoredProcedureHelper.CheckVersion(clientVersion);

            AccessRight accessRight = new AccessRight(@"context connection=true");
            // The access check runs over the context connection; a denied caller gets a severity
            // 16 error and no result set.
            if (!accessRight.CanPerformAudit)
            {
                // 127 is passed as the third RAISERROR argument, which is the state, not the
                // severity.
                byte error = 127;
                string sqlRaiseError = String.Format("RAISERROR('{0}',16,{1})", "Access Denied", error);
                using (SqlCommand raiseErrorCommand = SqlHelper.CreateCommand(sqlRaiseError))
                {
                    SqlContext.Pipe.ExecuteAndSend(raiseErrorCommand);
                }
                return;
            }

            // Each branch gets its own read filter: the WindowsAudit clause for event rows and the
            // UnixAudit clause for command rows.
            string whereAuditTrailWashEvent =
                accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof (WindowsAudit),
                    false);
            string whereAuditTrailCommand =
                accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof (UnixAudit), false);

            //
            // For compatibility with GP detailed report query, returned column names are changed accordingly
            //
            string washEventSelectList = GetWashEventSelectList();
            string commandSelectList = GetCommandSelectList();

            // Each branch and the outer select are capped at 65536 rows. UNION rather than UNION
            // ALL drops rows that are identical across both branches. User and machine values are
            // escaped and embedded as N'...' literals. The time strings are reduced by
            // GetFirstSQLString and appended after AND as they come back. The event branch also
            // keeps only Event codes 1, 3, 4 and 12.
            string strSql = SqlHelper.Build(
                "SELECT TOP (65536) * FROM (SELECT TOP (65536)",

                commandSelectList,
                "FROM",
                typeof (Command),
                "INNER JOIN",
                typeof (Session),
                "WITH (NOLOCK)",
                "ON",
                Session.SessionId,
                "=",
                Command.SessionId,
                "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId",
                "LEFT OUTER JOIN Status ON Session.SessionId = Status.SessionId",

                "WHERE",
                whereAuditTrailCommand,
                String.IsNullOrEmpty(user)
                    ? SqlHelper.Build("")
                    : SqlHelper.Build("AND", Session.UserName, "=",
                        "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                String.IsNullOrEmpty(machine)
                    ? SqlHelper.Build("")
                    : SqlHelper.Build("AND", Session.MachineName, "=",
                        "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                String.IsNullOrEmpty(timeSqlCommand)
                    ? SqlHelper.Build("")
                    : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlCommand)),

                "UNION",

                "SELECT TOP (65536)",
                washEventSelectList,
                "FROM",
                typeof (WashEvent),
                "INNER JOIN",
                typeof (Session),
                "WITH (NOLOCK)",
                "ON",
                Session.SessionId,
                "=",
                WashEvent.SessionId,
                "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId",
                "LEFT OUTER JOIN Status ON Session.SessionId = Status.SessionId",

                "WHERE",
                whereAuditTrailWashEvent,

                "AND",
                WashEvent.Event, "IN (1, 3, 4, 12)",

                String.IsNullOrEmpty(user)
                    ? SqlHelper.Build("")
                    : SqlHelper.Build("AND", Session.UserName, "=",
                        "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                String.IsNullOrEmpty(machine)
                    ? SqlHelper.Build("")
                    : SqlHelper.Build("AND", Session.MachineName, "=",
                        "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                String.IsNullOrEmpty(timeSqlWashEvent)
                    ? SqlHelper.Build("")
                    : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlWashEvent)),

                "ORDER BY",
                "ActivityTime",
                "ASC) AS A"
                );

            // errorSent is shared with the finally block so that SendResultsEnd is skipped once an
            // error has been let through mid-stream.
            SqlConnection conn = null;
            bool errorSent = false;

            // One record is built from the column metadata and overwritten for every row before it
            // is sent.
            SqlDataRecord record = CreateDataRecord();
            {
                try
                {
                    //
                    // Get reader by executing the select statement
                    //
                    conn = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                    // The query runs on a separate connection to the audit store database looked
                    // up by auditDatabaseId, not on the context connection.
                    conn.Open();
                    SqlTrace.Trace(conn, "strSql = {0}", strSql);
                    // Results start before the select executes, so any failure after this line
                    // happens while the pipe is already sending results.
                    SqlContext.Pipe.SendResultsStart(record);
                    using (SqlCommand selectCommand = SqlHelper.CreateCommand(conn, strSql))
                    {
                        SqlDataReader selectReader = selectCommand.ExecuteReader();
                        try
                        {
                            while (selectReader.Read())
                            {
                                PublishDataRecord(selectReader, record);
                                SqlContext.Pipe.SendResultsRow(record);
                            }
                        }
                        catch (Exception)
                        {
                            // Cancelling first means the reader's Close in the finally does not
                            // have to read through the remaining rows after a failure.
                            selectCommand.Cancel();
                            throw;
                        }
                        finally
                        {
                            selectReader.Close();
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // After results have started, the SQL error is rethrown as is. Before that, it
                    // becomes a RAISERROR carrying the number and message, and the procedure then
                    // returns normally.
                    if (SqlContext.Pipe.IsSendingResults)
                    {
                        errorSent = true;
                        throw;
                    }
                    RaiseError(ErrorState.EmbeddedError, String.Format("{0} - {1}", ex.Number, ex.Message));
                }
                catch (Exception)
                {
                    // Any other exception is always rethrown and counted as an error, so the
                    // result set is not closed normally.
                    errorSent = true;
                    throw;
                }
                finally
                {
                    if (conn != null)
                    {
                        conn.Close();
                    }
                    // SendResultsEnd runs only for a stream that was started and ended without an
                    // error being rethrown.
                    if (SqlContext.Pipe.IsSendingResults && !errorSent)
                    {
                        SqlContext.Pipe.SendResultsEnd();
                    }
                }
            }
        }

        //
        // Raises SQL Server error.
        //
        private static void RaiseError(ErrorState error, string msg)
        {
            // The ErrorState value is cast to a byte and passed in the state position, while the
            // severity stays fixed at 16. For example, the message It's becomes 'It''s', so the
            // quote does not end the literal.
            int errorNumber = (byte)error;
            string errorSeverity = errorNumber.ToString();
            string errorMessage = String.Format("'{0}'", msg.Replace("'", "''"));
            string sql = SqlHelper.Build("RAISERROR (", errorMessage, ",16,", errorSeverity, ")");
            using (SqlCommand command = SqlHelper.CreateCommand(sql))
            {
                // Send an error with message severity 16
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        //
        // Creates an instance of SqlDataRecord for reading data
        //
        private static SqlDataRecord CreateDataRecord()
        {
            // Each enum value's field is looked up by name to read its ColumnAttribute. Values
            // without the attribute add no column, which would shift every later ordinal. A
            // decimal column takes MaxLength as its precision with scale 0.
            List<SqlMetaData> metaData = new List<SqlMetaData>();
            Enum[] columns = GetColumns();
            foreach (Enum column in columns)
            {
                // for each field value in the enumeration, get its attributes
                System.Reflection.FieldInfo field = column.GetType().GetField(column.ToString());
                // fetch field attribute
                ColumnAttribute attribute = System.Attribute.GetCustomAttribute(field,
                    typeof (ColumnAttribute)) as ColumnAttribute;
                if (attribute != null)
                {
                    if (attribute.Type == SqlDbType.Decimal)
                    {
                        metaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type,
                            (byte)attribute.MaxLength.Value, 0));
                    }
                    else
                    {
                        metaData.Add(attribute.MaxLength.HasValue
                            ? new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type, attribute.MaxLength.Value)
                            : new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type));
                    }
                }
            }
            SqlDataRecord record = new SqlDataRecord(metaData.ToArray());
            return record;
        }

        //
        // Copies data from the reader to the supplied SqlDataRecord instance.
        //
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            // The loop runs to the record's field count, not the reader's. Field i always takes
            // reader column i, so each metadata type must accept values from both UNION branches.
            int fieldCount = record.FieldCount;
            object[] values = new object[fieldCount];
            for (int i = 0; i < fieldCount; i++)
            {
                values[i] = reader[i];
            }
            record.SetValues(values);
        }

        /// <summary>
        /// The order here gives the positional layout of both select lists: 0 user, 1 machine, 2
        /// activity time, 3 command or module, 4 text or marker, 5 event code or zero. The Command
        /// and WashEvent members only supply names and types for those positions.
        /// </summary>
        private static Enum[] GetColumns()
        {
            Enum[] columns = new Enum[]
            {
                Session.UserName, Session.MachineName, Command.Time, Command.Command, WashEvent.Text,
                WashEvent.Event
            };
            return columns;
        }

        /// <summary>
        /// The map is keyed by result ordinal, from 0 to 5, so Execute can turn each reader row
        /// back into named columns.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            Dictionary<int, Enum> map = new Dictionary<int, Enum>();
            Enum[] columns = GetColumns();
            for (int i = 0, len = columns.Length; i < len; i++)
            {
                map[i] = columns[i];
            }
            return map;
        }

        /// <summary>
        /// The audit store id is not part of the input; Execute looks it up from AuditDatabaseId.
        /// </summary>
        public struct Input
        {
            public string User;
            public string Machine;
            public string TimeSqlWashEvent;
            public string TimeSqlCommand;
            public int AuditDatabaseId;

            public Input(string user, string machine, string timeSqlWashEvent, string timeSqlCommand, int auditDatabaseId)
            {
                User = user;
                Machine = machine;
                TimeSqlWashEvent = timeSqlWashEvent;
                TimeSqlCommand = timeSqlCommand;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Execute is an iterator, so the lookups, their exceptions and the procedure call all wait
        /// until enumeration starts. The connection stays open while the caller enumerates and is
        /// disposed when enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            // -1 is replaced only after both lookups below succeed, so the procedure is never
            // called with it.
            int auditStoreId = -1;
            int userAuditDatabaseId = input.AuditDatabaseId;
            Dictionary<int, Enum> ordinalToColumnMap = GetOrdinalToColumnMap();
            AuditStoreDatabaseGetByIdV1.Output auditStoreDatabase =
                Common.SqlClr.StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input,
                    AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery
                    (connectionString, new AuditStoreDatabaseGetByIdV1.Input(userAuditDatabaseId));

            // A missing audit store database row stops enumeration with an exception naming the
            // requested id.
            if (auditStoreDatabase.Count <= 0)
            {
                string msg =
                    string.Format(
                        "Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}",
                        userAuditDatabaseId);
                throw new Exception(msg);
            }

            // The store record is used only to confirm that the store exists; its id comes from
            // the database record.
            AuditStoreGetByIdV3.Output AuditStoreRecord =
                Common.SqlClr.StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input,
                    AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(
                    connectionString, new AuditStoreGetByIdV3.Input(auditStoreDatabase.AuditStoreId));

            if (AuditStoreRecord.Count <= 0)
            {
                string msg =
                    string.Format(
                        "Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}",
                        auditStoreDatabase.AuditStoreId);
                throw new Exception(msg);
            }

            // The store id passed on is the one from the database record that was just checked.
            auditStoreId = auditStoreDatabase.AuditStoreId;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (
                    SqlCommand stmt = SqlHelper.CreateCommand(conn, "UserActivityReportEventGet", true))
                {
                    // The server-side procedure is called by name, with parameters matching its
                    // signature.
                    stmt.CommandType = CommandType.StoredProcedure;
                    stmt.Parameters.AddWithValue("@user", input.User);
                    stmt.Parameters.AddWithValue("@machine", input.Machine);
                    stmt.Parameters.AddWithValue("@timeSqlWashEvent", input.TimeSqlWashEvent);
                    stmt.Parameters.AddWithValue("@timeSqlCommand", input.TimeSqlCommand);
                    stmt.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    stmt.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

                    SqlDataReader reader = stmt.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // Each row is converted through the ordinal map; rows for which the
                            // converter returns null are skipped rather than yielded.
                            QueryRun.Output result = QueryRun.Output.CreateFromQueryRunResult2(ordinalToColumnMap,
                                reader);
                            if (result != null)
                            {
                                yield return result;
                            }
                        }
                    }
                    finally
                    {
                        // Closing in finally also runs when the caller stops enumerating early,
                        // because disposing the enumerator runs pending finally blocks.
                        reader.Close();
                    }
                }
            }
        }
    }
}
