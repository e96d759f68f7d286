/*
 * Defines a SQL CLR stored procedure that reports privileged activity. It builds one UNION query
 * over three sources: su and sudo commands from sessions, desktop events joined to role
 * information, and selected audit trail events. The query runs against an audit store database
 * looked up by id, and each row is streamed back through the SQL context pipe. Optional user,
 * machine and per-branch time filters are spliced into the query text. CreateDataRecord and
 * PublishDataRecord shape outgoing rows from the column enums in GetColumns, so column positions
 * must match across the select lists and that array. Execute is the client-side caller: it checks
 * the audit store records, calls the procedure over an ordinary connection and yields the mapped
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Collections;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [Obsolete("19.73.0.0")]
    [ContainsStoredProcedure]
    public class PrivilegedActivityReportEventGet
    {
        #region Constants

        /// <summary>
        /// Product name matched against AuditTrailProduct.Name in the audit event branch;
        /// String.Format wraps it in single quotes there, so it must not contain a quote itself.
        /// </summary>
        private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
        /// <summary>
        /// Category matched against AuditTrailCategory.Category in the audit event branch, quoted
        /// the same way as the product name.
        /// </summary>
        private const string DZWIN_CATEGORY = "DirectAuthorize - Windows";
        /// <summary>
        /// Already carries its SQL quotes because it is spliced straight into the desktop branch as
        /// the right side of DesktopName &lt;&gt; 'Default', which drops events from the default
        /// desktop.
        /// </summary>
        private const string defaultDesktop = "'Default'";
        #endregion

        #region Query building

        /// <summary>
        /// Select list for the desktop event branch; dbo.BigIntToDateTimeFunction turns the BigInt
        /// SystemTime into a datetime so that this branch's ActivityTime can be sorted together
        /// with the other branches under the shared ORDER BY.
        /// </summary>
        private static string GetWashEventSelectList()
        {
            const string selectList =
                    @"Session.UserName,Session.MachineName, dbo.BigIntToDateTimeFunction(WashEvent.SystemTime) AS ActivityTime, WashEvent.Module, WashEvent.Text, WashEvent.Event, DesktopInfo.DesktopName";

            return selectList;
        }

        /// <summary>
        /// Select list for the command branch; positions with no source in Command or Session are
        /// filled with constants (a literal marker text, tinyint 0 for the event column and 'n/a')
        /// so the branch lines up column by column with the others under UNION.
        /// </summary>
        private static string GetCommandSelectList()
        {
            const string selectList =
                    @"Session.UserName,Session.MachineName, Command.Time AS ActivityTime, Command.Command, '$unix-command$', Convert(tinyint, 0), 'n/a', 'n/a'";

            return selectList;
        }
        /// <summary>
        /// Select list for the audit event branch; user and machine come from the event row itself
        /// rather than a session, Parameters and FormatString fill the module and text positions,
        /// and the remaining positions are constants kept for positional alignment.
        /// </summary>
        private static string GetAuditEventSelectList()
        {
            const string selectList =
                    @"AuditTrailEvent.Username, AuditTrailEvent.Machine, AuditTrailEvent.EventTime AS ActivityTime, AuditTrailEvent.Parameters, AuditEventStrings.FormatString, Convert(tinyint, 0), '$desktop-name$', 'n/a'";

            return selectList;
        }

        /// <summary>
        /// StoredProcedure - PrivilegedActivityReportEventGet
        /// </summary>
        /// <param name="user">Username</param>
        /// <param name="machine">Machine name</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "PrivilegedActivityReportEventGet")]
        public static void StoredProcedure(string clientVersion, string user, string machine, string timeSqlWashEvent, string timeSqlCommand, string timeSqlAuditEvent, int auditStoreId, int auditDatabaseId)
        {
            // The version check runs first, so an incompatible caller is rejected before any query
            // is built or connection opened.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // Get AuditStore Connection String
            AccessRight ar = new AccessRight("context connection=true");

            // Get Select Query Strings
            string selectListWashEvent = GetWashEventSelectList();
            // The command branch keeps only commands whose text starts with "su " or "sudo ",
            // joined to Session for user and machine. In every branch the user and machine filters
            // are escaped with EscapeNormalString and wrapped as N'...' literals, and the time
            // filter is the fragment returned by GetFirstSQLString. A null or empty argument
            // leaves its AND clause out; for example, user "bob" with an empty machine adds only
            // AND Session.UserName = N'bob' here.
            string selectListCommand = GetCommandSelectList();
            // The audit branch joins AuditTrailEvent through BaseAuditTrailEvent to
            // AuditEventStrings, AuditTrailCategory and AuditTrailProduct. It keeps only events of
            // the configured product and category whose EventID is 5, 6, 12 or 13, and it filters
            // user and machine on AuditTrailEvent.Username and AuditTrailEvent.Machine.
            string selectListAuditEvent = GetAuditEventSelectList();

            // Three parenthesized SELECTs are combined by UNION, which also removes duplicate
            // rows, and ORDER BY ActivityTime ASC sorts the combined result. The desktop branch
            // keeps events 1, 3, 4 and 12 outside the default desktop. It left-joins parameter
            // values whose text equals the desktop GUID, then joins their audit events. It keeps a
            // row only when that value sits at position 4 or when no audit event matched at all.
            // RoleUsed is the position 0 parameter text of the matched event.
            string strSql = SqlHelper.Build(
                            "(SELECT",
                                selectListCommand,
                            "FROM",
                                typeof(Command),
                            "INNER JOIN",
                                typeof(Session),
                            "WITH (NOLOCK)",
                            "ON",
                                Session.SessionId,
                                "=",
                                Command.SessionId,
                                "WHERE (",
                                Command.Command,
                                "LIKE",
                                "N'su %'",
                                "OR",
                                Command.Command,
                                "LIKE",
                                "N'sudo %')",
                                String.IsNullOrEmpty(user) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                                String.IsNullOrEmpty(machine) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                                String.IsNullOrEmpty(timeSqlCommand) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlCommand)),
                                ")",

                            "UNION",
                            "(SELECT",
                                selectListWashEvent,
                            // subselect to pick up the role id in which the command was run
                                ",(SELECT",
                                AuditTrailEventParameterValues.TextValue,
                                "FROM",
                                typeof(AuditTrailEventParameterValues),
                                "WHERE",
                                AuditTrailEventParameterValues.EventInstanceId,
                                "=",
                                AuditTrailEvent.UniqueId,
                                "AND",
                                AuditTrailEventParameterValues.ParameterPosition,
                                "=",
                                0,
                                ")",
                                "AS",
                                "RoleUsed",

                            "FROM",
                                typeof(WashEvent),
                            "INNER JOIN",
                                typeof(Session),
                            "WITH (NOLOCK)",
                            "ON",
                                Session.SessionId,
                                "=",
                                WashEvent.SessionId,
                            "INNER JOIN",
                                typeof(DesktopInfo),
                            "ON",
                                WashEvent.DesktopGuid,
                                "=",
                                DesktopInfo.DesktopGuid,
                             // join for role info of the form in which these events occur
                            "LEFT JOIN",
                                typeof(AuditTrailEventParameterValues),
                            "ON",
                                "CONVERT(NVARCHAR(50),", WashEvent.DesktopGuid, ")",
                                "=",
                                AuditTrailEventParameterValues.TextValue,
                            "LEFT JOIN",
                                typeof(AuditTrailEvent),
                            "ON",
                                AuditTrailEventParameterValues.EventInstanceId,
                                "=",
                                AuditTrailEvent.UniqueId,                               
                            "WHERE",
                                WashEvent.Event,
                                "IN (1, 3, 4, 12)",
                            "AND",
                                DesktopInfo.DesktopName,
                                "<>",
                                defaultDesktop,
                                String.IsNullOrEmpty(user) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                                String.IsNullOrEmpty(machine) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                                String.IsNullOrEmpty(timeSqlWashEvent) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlWashEvent)),


                                // conditions relating to role info
                                "AND",
                                "(",
                                // Either we want role info associated with the form for the event(parameterPosition=4)
                                // or, there is absolutely no audittrailevent data associated with this split desktop / role.
                                // UniqueId will only be null if there was no audittrailevent and correspondingly NO role entry in event param values
                                 AuditTrailEventParameterValues.ParameterPosition,
                                "=",
                                4,
                                "OR",
                                 AuditTrailEvent.UniqueId,
                                 "IS NULL",
                               ")",
                             ")", // Close WashEvent subselect


                            "UNION",
                            "(SELECT",
                                selectListAuditEvent,
                            "FROM",
                                typeof(AuditTrailEvent),
                            "INNER JOIN",
                                typeof(BaseAuditTrailEvent),
                            "ON",
                                BaseAuditTrailEvent.Id,
                                "=",
                                AuditTrailEvent.Id,
                            "INNER JOIN",
                                typeof(AuditEventStrings),
                            "ON",
                                AuditEventStrings.Id,
                                "=",
                                BaseAuditTrailEvent.Id,
                            "INNER JOIN",
                                typeof(AuditTrailCategory),
                            "ON",
	                            AuditTrailCategory.UniqueID,
                                "=",
	                            BaseAuditTrailEvent.CategoryID,
                            "INNER JOIN",
                                typeof(AuditTrailProduct),
                            "ON",
	                            AuditTrailProduct.ProductID,
                                "=",
	                            AuditTrailCategory.ProductID,
                            "WHERE",
	                            AuditTrailProduct.Name,
	                            "=",
	                            String.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME),
                            "AND",
	                            AuditTrailCategory.Category,
	                            "=",
	                            String.Format("'{0}'", DZWIN_CATEGORY),
                            "AND",
                                BaseAuditTrailEvent.EventID,
                                "IN (5,6,12,13)",
                                String.IsNullOrEmpty(user) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                                String.IsNullOrEmpty(machine) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                                String.IsNullOrEmpty(timeSqlAuditEvent) ?
                                SqlHelper.Build("") : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlAuditEvent)),
                            ")", // close audit event selection

                            "ORDER BY",
                                "ActivityTime",
                                "ASC"
                            );
     
            // The connection string comes from AccessRight over the context connection, looked up
            // by auditDatabaseId, so the query runs in that audit store database. The lookup sits
            // outside the try, so its failures propagate without RaiseError.
            using (SqlConnection sqlConn = new SqlConnection(ar.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId)))
            {
                // One record carries the metadata for the whole result set; SendResultsStart needs
                // it to declare the column shape, and it is refilled for every row.
                SqlDataRecord record = CreateDataRecord();
                // Set when an exception is leaving the method, so the finally block does not call
                // SendResultsEnd on a result set that is being abandoned.
                bool rethrown = false;

                try
                {
                    sqlConn.Open();

                    SqlTrace.Trace(sqlConn, "strSql = {0}", strSql);

                    // From here IsSendingResults is true, and the catch blocks use that to decide
                    // between rethrowing and reporting through RaiseError.
                    SqlContext.Pipe.SendResultsStart(record);

                    using (SqlCommand sqlComm = SqlHelper.CreateCommand(sqlConn, strSql))
                    {
                        using (SqlDataReader reader = sqlComm.ExecuteReader())
                        {
                            try
                            {
                                while (reader.Read())
                                {
                                    // The shared record is overwritten for each row, so each row
                                    // is sent before the next Read.
                                    PublishDataRecord(reader, record);
                                    SqlContext.Pipe.SendResultsRow(record);
                                }
                            }
                            catch (Exception)
                            {
                                // Cancelling before the reader is closed in finally stops the
                                // server from producing the remaining rows, so the close does not
                                // have to drain them; the exception is then rethrown unchanged.
                                sqlComm.Cancel();
                                throw;
                            }
                            finally
                            {
                                reader.Close();
                            }

                        }
                    }
                }
                catch (SqlException sqle)
                {
                    // Once a result set has started, the SqlException is rethrown rather than
                    // turned into a RAISERROR.
                    if (SqlContext.Pipe.IsSendingResults)
                    {
                        rethrown = true;
                        throw;
                    }
                    // Reached only for SQL errors before SendResultsStart, such as opening the
                    // connection; error 18456 with text X is reported as "18456 - X".
                    RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", sqle.Number, sqle.Message));
                }
                catch (Exception)
                {
                    rethrown = true;
                    // Exceptions other than SqlException always propagate.
                    throw;
                }
                finally
                {
                    sqlConn.Close();
                    // Ends the result set only when one was started and no exception is leaving,
                    // so a normal run always closes the rows it opened.
                    if (SqlContext.Pipe.IsSendingResults && !rethrown)
                        SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        #endregion

        #region Error handling

        /// <summary>
        /// Doubling each single quote keeps the message a valid T-SQL literal; for example, it's
        /// becomes 'it''s'. The statement is RAISERROR(message, 16, value), so severity is fixed at
        /// 16 and the ErrorState value fills the state argument. ExecuteAndSend runs it through the
        /// pipe, so the error reaches the procedure's caller.
        /// </summary>
        private static void RaiseError(ErrorState error, string msg)
        {
            int severity = (int)error;
            var severitystring = severity.ToString();
            var quotedMessage = string.Format("'{0}'", msg.Replace("'", "''"));
            var raiseerrorSql = SqlHelper.Build("RAISERROR (", quotedMessage, ",16,", severitystring, ")");
            using (var sqlComm = SqlHelper.CreateCommand(raiseerrorSql))
            {
                SqlContext.Pipe.ExecuteAndSend(sqlComm);
            }
        }

        /// <summary>
        /// For each enum in GetColumns, reflection finds the enum field named after the value and
        /// reads its ColumnAttribute. The column name is SqlHelper.Build(column) trimmed. Enums
        /// without the attribute are skipped, so the record can have fewer fields than GetColumns
        /// has entries.
        /// </summary>
        private static SqlDataRecord CreateDataRecord()
        {
            var metaData = new List<SqlMetaData>();
            var columns = GetColumns();
            foreach (var column in columns)
            {
                var fieldInfo = column.GetType().GetField(column.ToString());
                var attribute = Attribute.GetCustomAttribute(fieldInfo, typeof(ColumnAttribute)) as ColumnAttribute;
                if (attribute != null)
                {
                    // For Decimal, MaxLength is used as precision (cast to byte) and scale is
                    // fixed at 0. This requires MaxLength to have a value; otherwise .Value throws
                    // InvalidOperationException.
                    if (attribute.Type == SqlDbType.Decimal)
                    {
                        metaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type, (byte)attribute.MaxLength.Value, (byte)0));
                    }
                    else
                    {
                        // Other types pass MaxLength when it is set and otherwise use the
                        // type-only constructor, as fixed-size types need.
                        metaData.Add(attribute.MaxLength.HasValue
                        ? new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type, attribute.MaxLength.Value)
                        : new SqlMetaData(SqlHelper.Build(column).Trim(), attribute.Type));
                    }
                }
            }

            return new SqlDataRecord(metaData.ToArray());
        }

        /// <summary>
        /// Copies the first FieldCount reader columns by ordinal into the record, so reader column
        /// i must hold the value for record field i; reader columns past FieldCount are not copied.
        /// </summary>
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            var fieldCount = record.FieldCount;
            var values = new object[fieldCount];
            for (var i = 0; i < fieldCount; i++) { values[i] = reader[i]; }
            record.SetValues(values);
        }

        #endregion

        #region Column

        /// <summary>
        /// The order here sets the output column order, names and types. CreateDataRecord and
        /// GetOrdinalToColumnMap both read it, so server and client agree on positions.
        /// </summary>
        private static Enum[] GetColumns()
        {
            Enum[] columnvar = 
                {
                    Session.UserName, Session.MachineName, Command.Time, 
                    AuditTrailEvent.Parameters,WashEvent.Text,WashEvent.Event,
                    DesktopInfo.DesktopName,DesktopInfo.RoleUsed
                };

            return columnvar;
        }

        /// <summary>
        /// Maps each position to its column enum, for example 0 to Session.UserName, 2 to
        /// Command.Time and 7 to DesktopInfo.RoleUsed. CreateFromQueryRunResult2 uses it to
        /// interpret each reader column.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap()
        {
            var map = new Dictionary<int, Enum>();
            var columns = GetColumns();
            for (int i = 0, c = columns.Length; i < c; i++) map[i] = columns[i];
            return map;
        }
        #endregion

        #region Execute / Input / Output

        /// <summary>
        /// Groups the caller's filters and the audit database id for Execute; the time filter
        /// strings are passed to the procedure as they are.
        /// </summary>
        public struct Input
        {
            public string User;
            public string Machine;
            public string TimeSqlWashEvent;
            public string TimeSqlCommand;
            public string TimeSqlAuditEvent;
            public int AuditDatabaseId;

            public Input(string user, string machine, string timeSqlWashEvent, string timeSqlCommand, string timeSqlAuditEvent, int auditDatabaseId)
            {
                User = user;
                Machine = machine;
                TimeSqlWashEvent = timeSqlWashEvent;
                TimeSqlCommand = timeSqlCommand;
                TimeSqlAuditEvent = timeSqlAuditEvent;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Because this is an iterator, none of its body runs until the result is first enumerated,
        /// including the lookups and their exceptions. The connection stays open until enumeration
        /// finishes or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            int auditDatabaseId = input.AuditDatabaseId;

            // get all the column's information
            var map = GetOrdinalToColumnMap();

            //Get the audit store id from gateway database
            var auditStoreDatabaseGetById = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
            // A Count of zero or less means no audit store database record was found for the id,
            // so the method stops with an exception that names the id.
            if (auditStoreDatabaseGetById.Count <= 0)
            {
                string msg = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
                throw new Exception(msg);
            }

            // This second lookup takes the AuditStoreId from the first result, so the two calls
            // must run in this order.
            var auditStoreGetByIdV3 = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(auditStoreDatabaseGetById.AuditStoreId));
            if (auditStoreGetByIdV3.Count <= 0)
            {
                string msg = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", auditStoreDatabaseGetById.AuditStoreId);
                throw new Exception(msg);
            }
            int auditStoreId = auditStoreDatabaseGetById.AuditStoreId;

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // Calls the procedure by name; the parameters added below are bound by name.
                using (var cmd = SqlHelper.CreateCommand(conn, "PrivilegedActivityReportEventGet", true))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@user", input.User);
                    cmd.Parameters.AddWithValue("@machine", input.Machine);
                    cmd.Parameters.AddWithValue("@timeSqlWashEvent", input.TimeSqlWashEvent);
                    cmd.Parameters.AddWithValue("@timeSqlCommand", input.TimeSqlCommand);
                    cmd.Parameters.AddWithValue("@timeSqlAuditEvent", input.TimeSqlAuditEvent);
                    cmd.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
                    cmd.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        QueryRun.Output output;
                        while (reader.Read())
                        {
                            // Rows for which CreateFromQueryRunResult2 returns null are skipped
                            // rather than yielded.
                            if ((output = QueryRun.Output.CreateFromQueryRunResult2(map, reader)) != null)
                            {
                                yield return output;
                            }
                        }
                        reader.Close();
                    }
                }
            }
        }
        #endregion
    }
}
