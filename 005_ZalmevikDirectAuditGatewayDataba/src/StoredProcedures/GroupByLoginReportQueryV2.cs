/*
 * Runs a report that lists the distinct user names or machine names found in audit trail events,
 * either as a SQL CLR stored procedure or from a client through Execute. The procedure checks the
 * client version and the caller's audit rights. It then builds one SELECT DISTINCT from a
 * rights-based where clause plus optional user, machine, time, event group and level filters, runs
 * it on the audit store database for auditDatabaseId, and streams each row back through the SQL
 * pipe. CreateDataRecord and PublishDataRecord shape and fill the single output column picked by
 * GetColumns. Execute resolves the audit database and its store, calls the procedure by name and
 * maps each row with the same column choice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;


namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [ContainsStoredProcedure]
    [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Microsoft.SqlServer.Server.SqlContext.Pipe.Send(System.String)")]
    [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(Microsoft.SqlServer.Server.SqlCommand)")]
    [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", MessageId = "Zalmevik.DirectAudit.GatewayDatabase.SqlClr.StoredProcedures.SqlHelper.CreateCommand(System.String)")]
    public class GroupByLoginReportQueryV2
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "GroupByLoginReportQueryV2")]
        public static void StoredProcedure(string clientVersion, string user, string machine, string eventGroup, short eventLevel, string timeSql, string groupBy, int auditStoreId, int auditDatabaseId)
        {
            StoredProcedureHelper.CheckVersion(clientVersion);
            // Rights are read over the context connection, which is the caller's own session, so
            // the checks below apply to the calling user.
            AccessRight right = new AccessRight("context connection=true");
            if (!(right.CanPerformAudit || right.CanManageAuditRole))
            {
                // Denied
                const byte ERROR_SEVERITY = 127;
                // With the values shown this sends RAISERROR('Access denied.',16,127) to the
                // caller: severity 16, state 127.
                string sqlDeny = string.Format("RAISERROR('{0}',16,{1})", "Access denied.", ERROR_SEVERITY);
                using (SqlCommand deny = SqlHelper.CreateCommand(sqlDeny))
                {
                    SqlContext.Pipe.ExecuteAndSend(deny);
                }
            }

            // Both where clauses are for Read rights on the same audit database, one for Windows
            // audit trails and one for Unix audit trails; they are joined with OR inside
            // parentheses so the filters that follow with AND apply to both.
            string whereClause = "(" + right.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(WindowsAudit), true) + "OR" + right.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(UnixAudit), true) + ")";
            string eventSql = AuditEventGetEvent.BuildAuditTrailEventGroupSql(eventGroup);


            // The selected column depends on an exact, case-sensitive match: groupBy "Username"
            // selects the user name, and any other value, "username" included, selects the
            // machine. This matches GetColumns, so the output record's single column lines up with
            // the query's single column.
            string strSql = SqlHelper.Build(
                "SELECT DISTINCT",
                (groupBy == "Username") ? SqlHelper.Build(AuditTrailEvent.Username) : SqlHelper.Build(AuditTrailEvent.Machine),
                "FROM", typeof(AuditTrailEvent),
                "INNER JOIN", typeof(BaseAuditTrailEvent), "ON", BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
                "INNER JOIN", typeof(AuditTrailCategory), "ON", AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
                "INNER JOIN", typeof(BaseAuditEventGroup), "ON (", BaseAuditEventGroup.Category, "=", AuditTrailCategory.Category, "AND", BaseAuditEventGroup.EventID, "=", BaseAuditTrailEvent.EventID, ")",
                "WHERE", whereClause,
                (string.IsNullOrEmpty(user) ? SqlHelper.Build("") : SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'")),
                (string.IsNullOrEmpty(machine) ? SqlHelper.Build("") : SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'")),
                (string.IsNullOrEmpty(timeSql) ? SqlHelper.Build("") : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSql))),
                string.IsNullOrEmpty(eventGroup) ? string.Empty : eventSql,
                eventLevel == -1 ? string.Empty : SqlHelper.Build("AND (", BaseAuditEventGroup.Level, "=", string.Format("'{0}'", eventLevel), ")"));

            SqlConnection conn = null;
            bool success = false;
            // The output record is built before the connection opens, so its single column is
            // fixed by groupBy alone.
            SqlDataRecord outputRecord = CreateDataRecord(groupBy);
            try
            {
                // The query runs on a separate connection to the audit store database, not on the
                // context connection, so it must be closed in the finally block.
                conn = new SqlConnection(right.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                conn.Open();

                SqlTrace.Trace(conn, "strSql = {0}", strSql);

                // SendResultsStart sends the column layout once; each SendResultsRow below reuses
                // the same record, and its values are overwritten per row.
                SqlContext.Pipe.SendResultsStart(outputRecord);

                using (SqlCommand cmd = SqlHelper.CreateCommand(conn, strSql))
                {
                    try
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                PublishDataRecord(reader, outputRecord);
                                SqlContext.Pipe.SendResultsRow(outputRecord);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The command is cancelled before the exception is rethrown, so the reader
                        // is not left draining rows while the outer handlers decide how to end.
                        cmd.Cancel();
                        throw;
                    }
                }
            }
            catch (SqlException e)
            {
                // If rows are already being streamed, the flag is set and the error is rethrown,
                // so the finally block skips SendResultsEnd. A SqlException before any result set
                // is started is turned into a RAISERROR with the EmbeddedError state.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    success = true;
                    throw;
                }
                RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", e.Number, e.Message));
            }
            catch (Exception)
            {
                // Any other exception also sets the flag, so the finally block does not end the
                // result set before the exception travels on.
                success = true;
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }

                // SendResultsEnd runs only when a result set is open and no exception has set the
                // flag, which is the normal path after the last row.
                if (SqlContext.Pipe.IsSendingResults && !success)
                {
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        /// <summary>
        /// Sends the message to the caller at severity 16, using the enum's byte value as the
        /// state. Single quotes are doubled, so "can't" becomes 'can''t'.
        /// </summary>
        private static void RaiseError(ErrorState error, string msg)
        {
            string ERROR_STATE = ((byte)error).ToString();
            string ERROR_MSG = string.Format("'{0}'", msg.Replace("'", "''"));
            string sqlRaiseError = SqlHelper.Build("RAISERROR (", ERROR_MSG, ",16,", ERROR_STATE, ")");
            using (SqlCommand raiseCmd = SqlHelper.CreateCommand(sqlRaiseError))
            {
                SqlContext.Pipe.ExecuteAndSend(raiseCmd);
            }
        }

        /// <summary>
        /// Column names, types and sizes come from the ColumnAttribute on each enum field from
        /// GetColumns. Fields without the attribute are skipped.
        /// </summary>
        private static SqlDataRecord CreateDataRecord(string groupBy)
        {
            List<SqlMetaData> columns = new List<SqlMetaData>();
            Enum[] loglevelColumns;
            loglevelColumns = GetColumns(groupBy);

            foreach (Enum column in loglevelColumns)
            {
                FieldInfo fi = column.GetType().GetField(column.ToString());
                ColumnAttribute customAttribute =
                    Attribute.GetCustomAttribute(fi, typeof(ColumnAttribute)) as ColumnAttribute;
                if (customAttribute != null)
                {
                    // For Decimal, MaxLength is used as the precision with scale 0, and it must
                    // have a value. Other types use MaxLength as the size when it is set and the
                    // type's default when it is not.
                    if (customAttribute.Type == SqlDbType.Decimal)
                    {
                        columns.Add(new SqlMetaData(SqlHelper.Build(column).Trim(), customAttribute.Type, (byte)customAttribute.MaxLength.Value, 0));
                    }
                    else
                    {
                        columns.Add(customAttribute.MaxLength == null
                            ? new SqlMetaData(SqlHelper.Build(column).Trim(), customAttribute.Type)
                            : new SqlMetaData(SqlHelper.Build(column).Trim(), customAttribute.Type, customAttribute.MaxLength.Value));
                    }
                }
            }

            return new SqlDataRecord(columns.ToArray());
        }

        /// <summary>
        /// Copies values by ordinal for as many fields as the record has, so the reader must return
        /// at least that many columns in the same order.
        /// </summary>
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record)
        {
            int count = record.FieldCount;
            object[] values = new object[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = reader[i];
            }
            record.SetValues(values);
        }

        private static Enum[] GetColumns(string groupBy)
        {
            if (groupBy == "Username")
                return new Enum[] { AuditTrailEvent.Username };

            return new Enum[] { AuditTrailEvent.Machine };
        }
        /// <summary>
        /// Maps ordinal 0 to the one grouping column, so Execute can read each row's first field as
        /// Username or Machine.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap(string groupBy)
        {
            Dictionary<int, Enum> dictionary = new Dictionary<int, Enum>();
            Enum[] columns = GetColumns(groupBy);

            for (int index = 0, count = columns.Length; index < count; index++)
                dictionary[index] = columns[index];

            return dictionary;
        }

        /// <summary>
        /// Carries the client's arguments for Execute. It has no client version or audit store id
        /// field; Execute looks up the store id itself.
        /// </summary>
        public struct Input
        {
            public string User;
            public string Machine;
            public string TimeSql;
            public string EventGroup;
            public short EventLevel;
            public string GroupBy;
            public int AuditDatabaseId;

            public Input(
                string user,
                string machine,
                string eventGroup,
                short eventLevel,
                string timeSql,
                string groupBy,
                int auditDatabaseId
                )
            {
                this.User = user;
                this.Machine = machine;
                this.TimeSql = timeSql;
                this.EventGroup = eventGroup;
                this.EventLevel = eventLevel;
                this.GroupBy = groupBy;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// This is an iterator, so no lookup or query runs until the result is first enumerated.
        /// The connection stays open until enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
        {
            int localAuditStoreId = -1;
            int localAuditDatabaseId = input.AuditDatabaseId;
            Dictionary<int, Enum> ordinalToColumn = GetOrdinalToColumnMap(input.GroupBy);

            AuditStoreDatabaseGetByIdV1.Output outputAuditDatabaseGetByID = AuditStoreDatabaseGetByIdV1.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(localAuditDatabaseId));

            // A count of zero or less means the audit database id was not found, so no store id
            // can be resolved and the call stops with an exception.
            if (outputAuditDatabaseGetByID.Count <= 0)
            {
                string strErrMsg = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", localAuditDatabaseId);
                throw new Exception(strErrMsg);
            }

            // Get AuditStore Information
            AuditStoreGetByIdV3.Output outputAuditStoreGetByID = AuditStoreGetByIdV3.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(outputAuditDatabaseGetByID.AuditStoreId));

            if (outputAuditStoreGetByID.Count <= 0)
            {
                string strErrMsg = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", outputAuditDatabaseGetByID.AuditStoreId);
                throw new Exception(strErrMsg);
            }

            // The store id comes from the database record; the -1 set above is never sent, because
            // both failed lookups throw first.
            localAuditStoreId = outputAuditDatabaseGetByID.AuditStoreId;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // The procedure is called by name with named parameters; the names here must match
                // the parameter names of the SQL procedure.
                using (SqlCommand command = SqlHelper.CreateCommand(connection, "GroupByLoginReportQueryV2", true))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@user", input.User);
                    command.Parameters.AddWithValue("@machine", input.Machine);
                    command.Parameters.AddWithValue("@eventGroup", input.EventGroup);
                    command.Parameters.AddWithValue("@eventLevel", input.EventLevel);
                    command.Parameters.AddWithValue("@timeSql", input.TimeSql);
                    command.Parameters.AddWithValue("@groupby", input.GroupBy);

                    command.Parameters.AddWithValue("@AuditStoreId", localAuditStoreId);
                    command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            QueryRun.Output result = QueryRun.Output.CreateFromQueryRunResult2(ordinalToColumn, reader);
                            // Rows for which CreateFromQueryRunResult2 returns null are skipped,
                            // not yielded.
                            if (result != null)
                            {
                                yield return result;
                            }
                        }
                    }
                }
            }
        }
    }
}
