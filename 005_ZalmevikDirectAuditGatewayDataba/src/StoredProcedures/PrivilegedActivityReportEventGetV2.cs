/*
 * Produces a privileged-activity report from a SQL CLR stored procedure. After an audit-permission
 * check, it builds one T-SQL UNION over three sources: Unix commands starting with "dzdo " or
 * "sudo ", Windows wash events on non-Default desktops with a role taken from audit-trail
 * parameters, and audit-trail events. Each branch takes optional user, machine and time filters.
 * Rows stream back through SqlContext.Pipe in an eight-column record built from GetColumns and
 * filled by position. Execute, the client-side iterator, resolves the audit store through two
 * other procedures, calls this procedure by name and maps each row by ordinal with the same column
 * list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Reflection;
using System.Security.Principal;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.GatewayDatabase.Query;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Stored Procedure to get Privileged Activity event.
    /// Unix command rows carry no desktop name and no RoleUsed information.
    /// Audit event rows carry no RoleUsed information.
    /// </summary>
    [ContainsStoredProcedure]
    public class PrivilegedActivityReportEventGetV2
    {
        /// <summary>
        /// The input parameters
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// User column.
            /// </summary>
            public string User;
            /// <summary>
            /// Machine colume.
            /// </summary>
            public string Machine;
            /// <summary>
            /// Sql for Wash event.
            /// </summary>
            public string TimeSqlWashEvent;
            /// <summary>
            /// Sql for command.
            /// </summary>
            public string TimeSqlCommand;
            /// <summary>
            /// Sql for event.
            /// </summary>
            public string TimeSqlAuditEvent;
            /// <summary>
            /// Event types.
            /// </summary>
            public string EventType;
            /// <summary>
            /// Specific Audit Store Id, default 0 means all audit stores.
            /// </summary>
            public int AuditDatabaseId;

            /// <summary>
            /// Constructor
            /// </summary>
            public Input(string user, string machine, string timeSqlWashEvent, string timeSqlCommand, string timeSqlAuditEvent, string eventType, int auditDatabaseId)
            {
                // A struct constructor must assign every field before it returns, so each
                // parameter is copied to its field here.
                User = user;
                Machine = machine;
                TimeSqlWashEvent = timeSqlWashEvent;
                TimeSqlCommand = timeSqlCommand;
                TimeSqlAuditEvent = timeSqlAuditEvent;
                EventType = eventType;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
        const string DZWIN_CATEGORY = "DirectAuthorize - Windows";

        /// <summary>
        /// The single quotes are part of the value so it can be spliced straight into the SQL as a
        /// string literal, which excludes rows whose desktop name is Default.
        /// </summary>
        const string defaultDesktop = "'Default'";

        static string GetWashEventSelectList()
        {
            // Seven columns; the query adds the RoleUsed subquery as the eighth. SystemTime is
            // passed through dbo.BigIntToDateTimeFunction so this branch's ActivityTime lines up
            // with the time columns of the other UNION branches.
            return "Session.UserName,Session.MachineName, dbo.BigIntToDateTimeFunction(WashEvent.SystemTime) AS ActivityTime, WashEvent.Module, WashEvent.Text, WashEvent.Event, DesktopInfo.DesktopName";
        }

        static string GetCommandSelectList()
        {
            // Literals pad command rows to the same eight positions as the other branches:
            // '$unix-command$' sits where wash rows carry Text, the tinyint 0 sits where they
            // carry Event, and 'n/a' fills the desktop and role positions. Because this is the
            // first UNION branch, its aliases (col1 to col4) become the result's column names, so
            // readers must go by ordinal.
            return "Session.UserName,Session.MachineName, Command.Time AS ActivityTime, Command.Command, '$unix-command$' AS col1, Convert(tinyint, 0) AS col2, 'n/a' AS col3, 'n/a' AS col4";
        }

        static string GetAuditEventSelectList()
        {
            // Audit rows put Parameters and FormatString in the fourth and fifth positions, a
            // tinyint 0 in the Event position and '$desktop-name$' where wash rows carry the
            // desktop name; RoleUsed becomes 'n/a'.
            return "AuditTrailEvent.Username, AuditTrailEvent.Machine, AuditTrailEvent.EventTime AS ActivityTime, AuditTrailEvent.Parameters, AuditEventStrings.FormatString, Convert(tinyint, 0) AS col1, '$desktop-name$' AS col2, 'n/a' AS col3";
        }

        /// <summary>
        /// Stored Procedure to get Privileged Activity event.
        /// </summary>
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "PrivilegedActivityReportEventGetV2")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string user,
            string machine,
            string timeSqlWashEvent,
            string timeSqlCommand,
            string timeSqlAuditEvent,
            string eventType,
            int auditStoreId,
            int auditDatabaseId)
        {
            // The client version is checked before anything else, including the access check
            // below.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // Permissions are read over the context connection, which is the session that invoked
            // the procedure.
            AccessRight accessRight = new AccessRight("context connection=true");

            // Without audit permission, the caller receives a severity-16 RAISERROR with state 127
            // and no result set.
            if (!accessRight.CanPerformAudit)
            {
                byte accessDeniedState = 127;
                string sqlErrorMsg = string.Format("RAISERROR('{0}',16,{1})", "Access Denied", accessDeniedState);
                using (SqlCommand cmd = SqlHelper.CreateCommand(sqlErrorMsg))
                {
                    SqlContext.Pipe.ExecuteAndSend(cmd);
                }
                return;
            }
            
            // Windows and Unix trail filters are built separately. The wash-event branch gets only
            // the Windows filter and the command branch only the Unix one; both are scoped to
            // auditDatabaseId and Read rights.
            string auditTrailWhereClauseWindowsWithoutClientVersion = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(Query.TargetTypes.WindowsAudit), false);
            string auditTrailWhereClauseUnixWithoutClientVersion = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(Query.TargetTypes.UnixAudit), false);

            // The variants built with a final argument of true are used only by the audit-event
            // branch. They are joined with OR there, so its rows may come from either platform's
            // trails.
            string auditTrailWhereClauseWindowsWithClientVersion = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(Query.TargetTypes.WindowsAudit), true);
            string auditTrailWhereClauseUnixWithClientVersion = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(Query.TargetTypes.UnixAudit), true);

            string auditTrailWhereClauseWithClientVersion = "(" + auditTrailWhereClauseWindowsWithClientVersion + "OR" + auditTrailWhereClauseUnixWithClientVersion + ")";

            // This filter is built even when eventType is empty, but it is appended to the
            // audit-event branch only when eventType has text.
            string auditTrailEventGroupFilter = AuditEventGetEvent.BuildAuditTrailEventGroupSql(eventType);


            // The three select lists each yield eight columns in matching positions. UNION
            // requires this, and PublishDataRecord relies on it when it copies columns by ordinal
            // into the GetColumns record.
            string selectCommand = GetCommandSelectList();
            string selectWashEvent = GetWashEventSelectList();
            string selectAuditEvent = GetAuditEventSelectList();

            // Each branch and the outer query are capped at 65536 rows, and UNION also drops
            // duplicate rows. User and machine values are escaped, wrapped as N'...' literals and
            // compared for equality; a null or empty value omits that filter. Each time argument
            // is passed through StringPredicate.GetFirstSQLString and appended after AND to its
            // own branch only. Wash rows are kept when the desktop GUID text matched audit
            // parameter position 4 or no audit event matched. RoleUsed is that event's position-0
            // parameter, or NULL.
            string strSql = SqlHelper.Build(
                "SELECT TOP(65536) * FROM (",
                "SELECT TOP (65536)", selectCommand, "FROM", typeof(Tables.Command), "INNER JOIN", typeof(Tables.Session), "WITH (NOLOCK)", "ON", Session.SessionId, "=", Command.SessionId, 
                "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId", 
                "LEFT OUTER JOIN Status ON Session.SessionId = Status.SessionId", 
                "WHERE", auditTrailWhereClauseUnixWithoutClientVersion, "AND (", Command.Command, "LIKE", "N'dzdo %'", "OR", Command.Command, "LIKE", "N'sudo %')", 
                string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"), 
                string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"), 
                string.IsNullOrEmpty(timeSqlCommand) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlCommand)),
                "UNION",
                "SELECT TOP (65536)", selectWashEvent, ",(SELECT", AuditTrailEventParameterValues.TextValue, "FROM", typeof(AuditTrailEventParameterValues), "WHERE", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId, "AND", AuditTrailEventParameterValues.ParameterPosition, "=",0,")", "AS","RoleUsed", "FROM", typeof(Tables.WashEvent), "INNER JOIN", typeof(Tables.Session), "WITH (NOLOCK)", "ON", Session.SessionId, "=", WashEvent.SessionId,
                "INNER JOIN", typeof(DesktopInfo), "ON", WashEvent.DesktopGuid, "=", DesktopInfo.DesktopGuid,
                "LEFT JOIN", typeof(AuditTrailEventParameterValues), "ON", "CONVERT(NVARCHAR(50),", WashEvent.DesktopGuid, ")", "=", AuditTrailEventParameterValues.TextValue,
                "LEFT JOIN", typeof(AuditTrailEvent), "ON", AuditTrailEventParameterValues.EventInstanceId, "=", AuditTrailEvent.UniqueId,
                "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId",
                "LEFT OUTER JOIN Status ON Session.SessionId = Status.SessionId",
                "WHERE", auditTrailWhereClauseWindowsWithoutClientVersion,
                "AND", WashEvent.Event, "IN (1, 3, 4, 12)",
                "AND", DesktopInfo.DesktopName, "<>", defaultDesktop,
                string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                string.IsNullOrEmpty(timeSqlWashEvent) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlWashEvent)),
                "AND", "(", AuditTrailEventParameterValues.ParameterPosition, "=", 4, "OR", AuditTrailEvent.UniqueId, "IS NULL", ")",
                "UNION", "SELECT TOP (65536)", selectAuditEvent, "FROM", typeof(AuditTrailEvent),
                "INNER JOIN", typeof(BaseAuditTrailEvent), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                "INNER JOIN", typeof(AuditTrailCategory), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                "INNER JOIN", typeof(AuditEventStrings), "ON", AuditEventStrings.Id, "=", BaseAuditTrailEvent.Id,
                "INNER JOIN", typeof(BaseAuditEventGroup), "ON (", BaseAuditEventGroup.Category, "=", AuditTrailCategory.Category, "AND", BaseAuditEventGroup.EventID, "=", BaseAuditTrailEvent.EventID, ")",
                "WHERE", auditTrailWhereClauseWithClientVersion,
                string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                string.IsNullOrEmpty(timeSqlAuditEvent) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlAuditEvent)),
                string.IsNullOrEmpty(eventType) ? string.Empty : auditTrailEventGroupFilter,
                "ORDER BY", "ActivityTime", "ASC) AS A" // Sorting all the events by ActivityTime
            );

            SqlConnection database = null;
            // Set when an exception is already propagating, so the finally block does not end a
            // result set that failed midway.
            bool error = false;
            // Created before the connection so its metadata is ready for SendResultsStart.
            SqlDataRecord record = CreateDataRecord();
            try
            {
                // The data query runs on a separate connection to the audit store database chosen
                // by auditDatabaseId, not on the context connection.
                database = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                database.Open();
                
                SqlTrace.Trace(database, "strSql = {0}", strSql);

                // The result set is started before ExecuteReader. Any SQL failure from here on
                // leaves IsSendingResults true and is rethrown rather than reported with
                // RAISERROR.
                SqlContext.Pipe.SendResultsStart(record);
                using (SqlCommand cmd = SqlHelper.CreateCommand(database, strSql))
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // Each row overwrites the same record's values and is sent at once, so
                            // rows are streamed rather than buffered.
                            PublishDataRecord(reader, record);
                            SqlContext.Pipe.SendResultsRow(record);
                        }
                    }
                    catch (Exception)
                    {
                        // Cancelling first means the Close in the finally block does not have to
                        // read through the remaining rows of a failed query.
                        cmd.Cancel();
                        throw;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            catch (SqlException sqlException)
            {
                // While a result set is open, the pipe cannot send another command. RAISERROR is
                // therefore used only for SQL failures before SendResultsStart, such as opening
                // the connection.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    error = true;
                    throw;
                }
                // For example, an exception with Number 50000 and Message M is reported as the
                // text "50000 - M" with the state of ErrorState.EmbeddedError.
                RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", sqlException.Number, sqlException.Message));
            }
            catch (Exception)
            {
                // Non-SQL failures always propagate; the flag keeps the finally block from ending
                // the result set.
                error = true;
                throw;
            }
            finally
            {
                if (null != database)
                {
                    // The audit store connection is closed on every path once it has been
                    // constructed, including when Open or the query failed.
                    database.Close();
                }
                
                if (SqlContext.Pipe.IsSendingResults && !error)
                {
                    // Reached only for a result set that was started and completed without an
                    // exception.
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        private static void RaiseError(ErrorState error, string msg)
        {
            // The byte value of the ErrorState becomes the RAISERROR state, and the severity is
            // fixed at 16.
            byte state = (byte) error;
            string strState = state.ToString();
            // Doubling single quotes keeps msg inside one T-SQL string literal; for example, can't
            // becomes 'can''t'.
            string msg2 = string.Format("'{0}'", msg.Replace("'", "''"));
            string strSql = SqlHelper.Build("RAISERROR (", msg2, ",16,", strState, ")");
            using (SqlCommand cmd = SqlHelper.CreateCommand(strSql))
            {
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        private static SqlDataRecord CreateDataRecord()
        {
            // The output record's metadata comes from the ColumnAttribute on each GetColumns enum
            // field, in the same order as the SQL select lists.
            var columns = new List<SqlMetaData>();
            Enum[] result = GetColumns();
            foreach (Enum item in result)
            {
                // The enum value's name locates its field, so the attribute on that field can be
                // read by reflection.
                FieldInfo columnInfo = item.GetType().GetField(item.ToString());
                ColumnAttribute attr = Attribute.GetCustomAttribute(columnInfo, typeof(ColumnAttribute)) as ColumnAttribute;

                // Values without a ColumnAttribute are skipped. Every GetColumns entry therefore
                // needs the attribute, or the record's ordinals no longer line up with the query's
                // columns.
                if (null != attr)
                {
                    // The column name is whatever SqlHelper.Build produces for the enum value,
                    // with surrounding whitespace trimmed.
                    string name = SqlHelper.Build(item).Trim();
                    // For decimals, MaxLength supplies the precision and the scale is fixed at 0.
                    // MaxLength.Value throws InvalidOperationException if a decimal column has no
                    // MaxLength.
                    if (attr.Type == SqlDbType.Decimal)
                    {
                        columns.Add(new SqlMetaData(name, attr.Type, (byte)(attr.MaxLength.Value), 0));
                    }
                    else
                    {
                        // Other types get a length only when the attribute sets MaxLength.
                        columns.Add(!attr.MaxLength.HasValue ? new SqlMetaData(name, attr.Type) : new SqlMetaData(name, attr.Type, attr.MaxLength.Value));
                    }
                }
            }

            var record = new SqlDataRecord(columns.ToArray());
            return record;
        }

        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            // Copies the first FieldCount reader columns by position into the reused record;
            // DBNull values pass through unchanged.
            int count = record.FieldCount;
            object[] newValues = new object[count];

            for (int i = 0; i < count; i++)
            {
                newValues[i] = reader[i];
            }
            record.SetValues(newValues);
        }

        private static Enum[] GetColumns()
        {
            // The eight output columns in result order. Entries describe each position's name and
            // type, not where the row came from: position four holds Command.Command for Unix rows
            // but is described as AuditTrailEvent.Parameters.
            Enum[] result = new Enum[]  {
                Tables.Session.UserName,
                Tables.Session.MachineName,
                Tables.Command.Time,
                Tables.AuditTrailEvent.Parameters,
                Tables.WashEvent.Text,
                Tables.WashEvent.Event,
                Tables.DesktopInfo.DesktopName,
                Tables.DesktopInfo.RoleUsed
            };

            return result;
        }

        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            // Maps each ordinal to its GetColumns entry, for example 0 to Session.UserName and 7
            // to DesktopInfo.RoleUsed, so reader columns can be interpreted by position.
            var mapping = new Dictionary<int, Enum>();

            Enum[] columns = GetColumns();

            for (int i = 0, l = columns.Length; i < l; i++)
            {
                mapping[i] = columns[i];
            }

            return mapping;
        }

        /// <summary>
        /// This is an iterator to wrap the call of Stored Procedure.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            // Because the method yields, none of its code, including the store lookups, runs until
            // the caller starts enumerating.
            var serverId = -1;
            var auditStoreDatabaseId = input.AuditDatabaseId;
            
            Dictionary<int, Enum> map = GetOrdinalToColumnMap();

            /* Need to get audit db information (database name, store name, info server,...) from Audit Server*/
            AuditStoreDatabaseGetByIdV1.Output auditStoreDatabaseGetByIdOutput =
                StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>
                    .ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditStoreDatabaseId));
            // A Count of zero or less is treated as a failed lookup and ends enumeration with an
            // exception.
            if (auditStoreDatabaseGetByIdOutput.Count <= 0)
            {
                var errMsg =
                    string.Format(
                        "Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}",
                        auditStoreDatabaseId);
                throw new Exception(errMsg);
            }
            
            // get Audit Store Information
            AuditStoreGetByIdV3.Output auditStoreGetByIdOutput =
                StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(auditStoreDatabaseGetByIdOutput.AuditStoreId));
            // The store id used below comes from the database lookup; this result only has to
            // report a positive Count.
            if (auditStoreGetByIdOutput.Count <= 0)
            {
                var errMsg = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", auditStoreDatabaseGetByIdOutput.AuditStoreId);
                throw new Exception(errMsg);
            }

            // This store id is what the procedure receives as @AuditStoreId.
            serverId = auditStoreDatabaseGetByIdOutput.AuditStoreId;
            
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                cn.Open();

                // The connection and command are disposed when enumeration finishes or the
                // enumerator is disposed early.
                using (SqlCommand cmd = SqlHelper.CreateCommand(cn, "PrivilegedActivityReportEventGetV2", true))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                
                    // Parameter names must match the procedure's parameters, so renaming either
                    // side breaks the call.
                    cmd.Parameters.AddWithValue("@user", input.User);
                    cmd.Parameters.AddWithValue("@machine", input.Machine);
                    cmd.Parameters.AddWithValue("@timeSqlWashEvent", input.TimeSqlWashEvent);
                    cmd.Parameters.AddWithValue("@timeSqlCommand", input.TimeSqlCommand);
                    cmd.Parameters.AddWithValue("@timeSqlAuditEvent", input.TimeSqlAuditEvent);
                    cmd.Parameters.AddWithValue("@eventType", input.EventType);
                    cmd.Parameters.AddWithValue("@AuditStoreId", serverId);
                    cmd.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

                    // Rows are read and yielded one at a time while the reader stays open, so the
                    // connection stays in use until the caller's loop ends.
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            QueryRun.Output output = QueryRun.Output.CreateFromQueryRunResult2(map, reader);
                            // Rows for which CreateFromQueryRunResult2 returns null are skipped
                            // rather than yielded.
                            if (null != output)
                            {
                                yield return output;
                            }
                        }
                    }
                }
            }
        }
    } 
} 
