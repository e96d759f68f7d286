/*
 * Produces a report of the distinct user names or machine names that have activity in one audit
 * database. On the client side, Execute looks up the audit database and its store, calls the
 * server procedure by name with the inputs, and turns each returned row into a QueryRun.Output. On
 * the server side, StoredProcedure checks the client version and the caller's audit right. It then
 * unions two SELECT DISTINCT queries over wash events and commands joined to sessions, and streams
 * each row back through the SqlContext pipe. GetColumns is the one place that picks the grouping
 * column, and both the result metadata and the ordinal map are derived from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;


using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query;
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
   [ContainsStoredProcedure]
   public class GroupByUserActivityReportQuery
   {
		/// <summary>
		/// Only the exact, case-sensitive string "User" selects the user name column; any other
		/// value, including null, falls through to the machine name. The result always has one
		/// element, and this matches the same choice made inside the SQL text, so the record
		/// metadata lines up with the selected column.
		/// </summary>
		private static Enum[] GetColumns(string groupBy)
		{
			if (groupBy == "User")
			{
				return new Enum[] { Session.UserName };
			}

			return new Enum[] { Session.MachineName };
		}

        [StoredProcedure(ExecuteBy = "user", ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid)]
        [SqlProcedure(Name = "GroupByUserActivityReportQuery")]
        public static void StoredProcedure(
            string      clientVersion,
            string      user,
            string      machine,
            string      timeSqlWashEvent,
            string      timeSqlCommand,
            string      groupBy,
            int         auditStoreId,
            int         auditDatabaseId
            )
        {
            // The version check runs before anything else, so a mismatched client fails before any
            // rights lookup or query work.
            StoredProcedureHelper.CheckVersion(clientVersion);

            // The context connection is the caller's own session, so rights are evaluated for the
            // calling login.
            string strConnection = @"context connection=true";
            AccessRight rights = new AccessRight(strConnection);

            // When the right is missing, a severity 16 RAISERROR is sent through the pipe and the
            // procedure returns without opening a result set.
            if (!rights.CanPerformAudit)
            {
                byte nonAdminErrorNumber = 127;
                string strErrorSql = "RAISERROR('" + "Access Denied" + "',16," + nonAdminErrorNumber + ")";
                using (SqlCommand command = SqlHelper.CreateCommand(strErrorSql))
                {
                    SqlContext.Pipe.ExecuteAndSend(command);
                }

                return;
            }

            // The two branches of the union are filtered separately, the wash event branch against
            // WindowsAudit trails and the command branch against UnixAudit trails of the same
            // audit database.
            string strWashAuditTrailCondition = rights.GetAuditTrailsWhereClause(
                                        auditDatabaseId,
                                        AuditTrailRight.Read,
                                        typeof(WindowsAudit),
                                        false);

            string strCommandAuditTrailCondition = rights.GetAuditTrailsWhereClause(
                                        auditDatabaseId,
                                        AuditTrailRight.Read,
                                        typeof(UnixAudit),
                                        false);

            // UNION, not UNION ALL, removes duplicates across both branches, so a name found in
            // both events and commands appears once. Only the wash event branch restricts
            // WashEvent.Event to the listed values. User and machine are escaped and wrapped as
            // N'...' Unicode literals; for example, user bob adds an equality test of the user
            // name column against N'bob'.
            string strSql = SqlHelper.Build("(SELECT", 
                            "DISTINCT",
                            groupBy == "User" ? SqlHelper.Build(Session.UserName) : SqlHelper.Build(Session.MachineName),
                            "FROM",
                            typeof(WashEvent),
                            "INNER JOIN",
                            typeof(Session),
                            "WITH (NOLOCK)",
                            "ON",
                            Session.SessionId,
                            "=",
                            WashEvent.SessionId,
                            "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId",
                            "LEFT OUTER JOIN Status ON Session.SessionId = Status.SessionId",
                            "WHERE",
                            strWashAuditTrailCondition,
                            "AND",
                            WashEvent.Event,
                            "IN (1, 3, 4, 12)",
                            string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                            string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                            string.IsNullOrEmpty(timeSqlWashEvent) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlWashEvent)),
                            ")",
                            "UNION",
                            "(SELECT",
                            "DISTINCT",
                            groupBy == "User" ? SqlHelper.Build(Session.UserName) : SqlHelper.Build(Session.MachineName),
                            "FROM",
                            typeof(Command),
                            "INNER JOIN",
                            typeof(Session),
                            "WITH (NOLOCK)",
                            "ON",
                            Session.SessionId,
                            "=",
                            Command.SessionId,
                            "LEFT OUTER JOIN SessionReviewer ON Session.SessionId = SessionReviewer.SessionId",
                            "LEFT OUTER JOIN Status ON Session.SessionId = Status.SessionId",
                            "WHERE",
                            strCommandAuditTrailCondition,
                            string.IsNullOrEmpty(user) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
                            string.IsNullOrEmpty(machine) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
                            string.IsNullOrEmpty(timeSqlCommand) ? SqlHelper.Build(string.Empty) : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlCommand)),
                            ")");

            // Both are declared outside the try so that finally can close the connection and
            // decide whether to end the result set.
            SqlConnection conn = null;
            // Set on every rethrow path; it keeps finally from calling SendResultsEnd over a
            // stream that failed part way.
            bool hasBegin = false;

            // One record is built before the try and reused for every row, with each row's values
            // overwriting the previous ones.
            SqlDataRecord row = CreateDataRecord(groupBy);

            try
            {
                // The query runs on a separate connection to the audit database resolved from
                // auditDatabaseId, not on the context connection.
                conn = new SqlConnection(rights.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
                conn.Open();
                SqlTrace.Trace(conn, "strSql = {0}", strSql);

                // The result set starts only after Open succeeds, so a connection failure reaches
                // the catch with no results being sent and is turned into a RAISERROR.
                SqlContext.Pipe.SendResultsStart(row);

                using (SqlCommand command = SqlHelper.CreateCommand(conn, strSql))
                {
                    // If reading or sending fails, the command is cancelled so the remaining rows
                    // are not fetched, and the reader is closed in every case.
                    SqlDataReader reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            PublishDataRecord(reader, row, conn);
                            SqlContext.Pipe.SendResultsRow(row);
                        }
                    }
                    catch (Exception)
                    {
                        command.Cancel();
                        throw;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            catch (SqlException sqlError)
            {
                // Once a result set is open, the SqlException is rethrown unchanged. Before that
                // point it becomes a RAISERROR with EmbeddedError state and text "number -
                // message"; for example, number 50000 with message X gives "50000 - X". After that
                // the procedure ends without an exception.
                if (SqlContext.Pipe.IsSendingResults)
                {
                    hasBegin = true;
                    throw;
                }

                RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", sqlError.Number, sqlError.Message));
            }
            catch (Exception)
            {
                // Any other failure is rethrown, marking the stream as not to be ended normally.
                hasBegin = true;
                throw;
            }
            finally
            {
                // conn stays null only when resolving the connection string or constructing the
                // connection threw.
                if (conn != null)
                {
                    conn.Close();
                }

                // SendResultsEnd is reached only when results are open and no rethrow happened,
                // that is, after every row was sent.
                if (SqlContext.Pipe.IsSendingResults && !hasBegin)
                {
                    SqlContext.Pipe.SendResultsEnd();
                }
            }
        }

        /// <summary>
        /// Single quotes in the message are doubled so it stays one T-SQL literal; O'Brien becomes
        /// 'O''Brien'. The error is raised on the context connection, so it reaches the caller.
        /// </summary>
        private static void RaiseError(ErrorState error, string msg)
        {
            // Casting through byte keeps the state within RAISERROR's 0 to 255 range.
            int errorState = (byte)error;
            string strErrorState = errorState.ToString();
            string strMsg = string.Format("'{0}'", msg.Replace("'", "''"));
            string strSql = SqlHelper.Build("RAISERROR (", strMsg, ",16,", strErrorState, ")");
            using (SqlCommand command = SqlHelper.CreateCommand(strSql))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        ///  Create sql record based on the grouping column.
        /// </summary>
        /// <returns>An opened sql data record</returns>
        private static SqlDataRecord CreateDataRecord(string groupBy)
        {
            // Metadata comes from the ColumnAttribute on the enum field named by col.ToString().
            // Decimal columns use MaxLength as precision with scale 0, and other types use
            // MaxLength as a length when present. A column without the attribute is skipped, which
            // would leave the record with fewer fields than the query returns.
            List<SqlMetaData> listSqlMetaData = new List<SqlMetaData>();
            Enum[] cols = GetColumns(groupBy);
            foreach (Enum col in cols)
            {
                // For a defined single enum value, ToString returns the member name, so GetField
                // finds the attributed field.
                System.Reflection.FieldInfo info = col.GetType().GetField(col.ToString());
                ColumnAttribute defn = System.Attribute.GetCustomAttribute(info, typeof(ColumnAttribute)) as ColumnAttribute;
                if (null != defn)
                {
                    if(defn.Type == SqlDbType.Decimal)
                    {
                        listSqlMetaData.Add(new SqlMetaData(SqlHelper.Build(col).Trim(), defn.Type, (byte)defn.MaxLength,(byte)0));
                    }
                    else
                    {
                        listSqlMetaData.Add(defn.MaxLength.HasValue ? new SqlMetaData(SqlHelper.Build(col).Trim(), defn.Type, defn.MaxLength.Value) : new SqlMetaData(SqlHelper.Build(col).Trim(), defn.Type));
                    }
                }
            }

            return new SqlDataRecord(listSqlMetaData.ToArray());
        }

        /// <summary>
        ///  Populate sql record based on sql reader.
        /// </summary>
        /// <param name="reader">The sql reader</param>
        /// <param name="record">The record to be populated</param>
        /// <param name="conn">A valid sql connection</param>
        private static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record, SqlConnection conn)
        {
            // Values are copied by position, so this depends on the SELECT list order matching the
            // record metadata; both come from the same groupBy choice.
            int numRecordField = record.FieldCount;
            SqlTrace.Trace(conn, "numRecordField = {0}", numRecordField);

            // Initialize values with fields
            object[] values = new object[numRecordField];
            for (int i = 0; i < numRecordField; i++)
            {
                values[i] = reader[i];
                SqlTrace.Trace(conn, "iRecord={0} value={1} type={2}", i, values[i], values[i].GetType());
            }

            // Put fields
            record.SetValues(values);
        }

        /// <summary>
        /// With one grouping column, the map is either {0 → UserName} or {0 → MachineName}; Execute
        /// uses it to interpret reader columns by ordinal.
        /// </summary>
        private static Dictionary<int, Enum> GetOrdinalToColumnMap(string groupBy)
        {
            Dictionary<int, Enum> dicOrdinalToColumn = new Dictionary<int, Enum>();

			Enum[] cols = GetColumns(groupBy);
			int maxCols = cols.Length;
			for (int i = 0; i < maxCols; ++i)
			{
				dicOrdinalToColumn[i] = cols[i];
			}

            return dicOrdinalToColumn;
        }

		/// <summary>
		/// Carries the report filters to Execute. No audit store id is carried, because Execute
		/// resolves it from the audit database id.
		/// </summary>
		public struct Input
		{
			public string User;
			public string Machine;
			public string TimeSqlWashEvent;
			public string TimeSqlCommand;
			public string GroupBy;
			public int AuditDatabaseId;

			public Input(string user, string machine, string timeSqlWashEvent, string timeSqlCommand, string groupBy, int auditDatabaseId)
			{
				User = user;
				Machine = machine;
				TimeSqlWashEvent = timeSqlWashEvent;
				TimeSqlCommand = timeSqlCommand;
				GroupBy = groupBy;
				AuditDatabaseId = auditDatabaseId;
			}
		}

		/// <summary>
		/// Execute is an iterator, so the lookups and the query run only when enumeration starts.
		/// The connection and reader stay open until enumeration finishes or the enumerator is
		/// disposed.
		/// </summary>
		public static IEnumerable<QueryRun.Output> Execute(string connectionString, GroupByUserActivityReportQuery.Input input)
		{
			int auditStoreId = -1;
			int auditDatabaseId = input.AuditDatabaseId;
			Dictionary<int, Enum> dicOrdinalToColumn = GroupByUserActivityReportQuery.GetOrdinalToColumnMap(input.GroupBy);

			// Get the info about the audit database
			var databaseResults = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));
			// An empty lookup result aborts the run with a message naming the database id.
			if (databaseResults.Count <= 0)
			{
				string message = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
				throw new Exception(message);
			}

			// Get the audit store information
			var storeResults = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(databaseResults.AuditStoreId));
			// The store lookup only confirms the store exists; the id passed on is the one taken
			// from the database lookup.
			if (storeResults.Count <= 0)
			{
				string message = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", databaseResults.AuditStoreId);
				throw new Exception(message);
			}

			// Record audit store
			auditStoreId = databaseResults.AuditStoreId;

			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();
				using (SqlCommand sqlCommand = SqlHelper.CreateCommand(connection, "GroupByUserActivityReportQuery", true))
				{
					sqlCommand.CommandType = CommandType.StoredProcedure;
					sqlCommand.Parameters.AddWithValue("@user", input.User);
					sqlCommand.Parameters.AddWithValue("@machine", input.Machine);
					sqlCommand.Parameters.AddWithValue("@timeSqlWashEvent", input.TimeSqlWashEvent);
					sqlCommand.Parameters.AddWithValue("@timeSqlCommand", input.TimeSqlCommand);
					sqlCommand.Parameters.AddWithValue("@groupby", input.GroupBy);
					sqlCommand.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
					sqlCommand.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

					using (SqlDataReader reader = sqlCommand.ExecuteReader())
					{
						while (reader.Read())
						{
							// Rows for which CreateFromQueryRunResult2 returns null are skipped,
							// not yielded.
							var output = QueryRun.Output.CreateFromQueryRunResult2(dicOrdinalToColumn, reader);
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
