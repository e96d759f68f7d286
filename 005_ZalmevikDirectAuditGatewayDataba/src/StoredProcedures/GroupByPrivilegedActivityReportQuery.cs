using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Security.Principal;
using System.Reflection;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	[Obsolete("19.73.0.0")]
	[ContainsStoredProcedure]
	public class GroupByPrivilegedActivityReportQuery
	{
#region Private Helpers

		/// <summary>
		/// Returns the columns based on the <paramref name="groupBy"/> string.
		/// </summary>
		/// <param name="groupBy">Group by</param>
		/// <returns></returns>
		static Enum[] GetColumns(string groupBy)
		{
			// The comparison is exact and case-sensitive. Any other value, including null or
			// "user", groups by machine.
			if(groupBy == "User")
			{
				return new Enum[]
					                {
											Tables.Session.UserName,
					                };
			}

			return new Enum[]
				                {
									Tables.Session.MachineName,
				                };
		}

        /// <summary>
        /// Creates a record object with the given columns.
        /// </summary>
        /// <param name="groupBy">Group by</param>
        /// <returns>DataRecord</returns>
        static SqlDataRecord CreateDataRecord(string groupBy)
		{
			List<SqlMetaData> sqlMetaData = new List<SqlMetaData>();

			Enum[] columns = GetColumns(groupBy);

			foreach(Enum column in columns)
			{
				FieldInfo fi = column.GetType().GetField(column.ToString());
				// An enum member without ColumnAttribute adds no field to the record.
				ColumnAttribute ca = Attribute.GetCustomAttribute(fi, typeof(ColumnAttribute)) as ColumnAttribute;

				if (ca != null)
				{
					// For Decimal, MaxLength is used as the precision and the scale is always 0,
					// so MaxLength must have a value here. The Value getter throws when it is
					// null.
					if (ca.Type == SqlDbType.Decimal)
					{
						sqlMetaData.Add(new SqlMetaData(SqlHelper.Build(column).Trim()
							                            , ca.Type
							                            , (byte) ca.MaxLength.Value  // for decimal type, need to pass parameter here
							                            , (byte) 0   // for decimal type, need to pass parameter here
							                            ));
					}
					else
					{
						sqlMetaData.Add(ca.MaxLength.HasValue
											? new SqlMetaData(SqlHelper.Build(column).Trim(), ca.Type, ca.MaxLength.Value)
											: new SqlMetaData(SqlHelper.Build(column).Trim(), ca.Type));
					}
				}
			}

			// Field order follows GetColumns, and each field name comes from SqlHelper.Build with
			// surrounding whitespace trimmed.
			return new SqlDataRecord(sqlMetaData.ToArray());
		}

		/// <summary>
		/// Publishes the record from SqlDataReader to SqlDataRecord.
		/// </summary>
		/// <param name="reader">SqlDataReader</param>
		/// <param name="record">SqlDataRecord</param>
		/// <param name="conn"></param>
		static void PublishDataRecord(SqlDataReader reader
			, SqlDataRecord record
			, SqlConnection conn)
		{
			int numRecordField = record.FieldCount;
			SqlTrace.Trace(conn, "numRecordField = {0}", numRecordField);

			object[] values = new object[numRecordField];
			// Copies the first FieldCount reader columns by ordinal. The reader must return at
			// least that many columns. A SQL NULL arrives as DBNull.Value, not null, so GetType in
			// the trace still works.
			for(int iRecord = 0; iRecord < numRecordField; iRecord++)
			{
				values[iRecord] = reader[iRecord];
				SqlTrace.Trace(conn, "iRecord={0} value={1} type={2}"
					, iRecord, values[iRecord], values[iRecord].GetType());
			}

			record.SetValues(values);
		}

		/// <summary>
		/// Gets the <see cref="SqlDataReader"/> to column map given the groupby string.
		/// </summary>
		/// <param name="groupBy">Group by</param>
		/// <returns></returns>
		static Dictionary<int, Enum> GetOrdinalToColumnMap(string groupBy)
		{
			// Maps ordinal i to columns[i], for example 0 to UserName when groupBy is "User".
			var readerColumns = new Dictionary<int, Enum>();

			Enum[] columns = GetColumns(groupBy);
			int count = columns.Length;

			for(int i = 0; i < count; i++)
			{
				readerColumns[i] = columns[i];
			}

			return readerColumns;
		}

#endregion

#region StoredProcedure

		private const string ZALMEVIK_SUITE_PRODUCTNAME = "Zalmevik Suite";
		private const string DZWIN_CATEGORY = "DirectAuthorize - Windows";
		/// <summary>
		/// The value includes its own quotes, so it is inserted into the SQL as a literal.
		/// </summary>
		private const string defaultDesktop = "'Default'";

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		[SqlProcedure(Name="GroupByPrivilegedActivityReportQuery")]
		public static void StoredProcedure(string clientVersion
			, string user
			, string machine
			, string timeSqlWashEvent
			, string timeSqlCommand
			, string timeSqlAuditEvent
			, string groupBy
			, int auditStoreId
			, int auditDatabaseId)
		{
			// The client version is checked before any connection is opened or any result is
			// started.
			StoredProcedureHelper.CheckVersion(clientVersion);

			AccessRight accessRight = new AccessRight("context connection=true");
			// Three DISTINCT selects joined by UNION, which also removes duplicates across the
			// three parts. Each part must return exactly one column, and its type must be
			// compatible with the column the record was built for. A null or empty user, machine
			// or time string adds no filter to that part.
			string strSql = SqlHelper.Build(
					  "(SELECT"
					, "DISTINCT"
					, groupBy == "User"
						  ? SqlHelper.Build(Session.UserName)
						  : SqlHelper.Build(Session.MachineName)
					, "FROM"
					, typeof(Tables.Session)
					, "INNER JOIN"
					, typeof(Tables.WashEvent)
					, "WITH (NOLOCK)"
					, "ON"
					, Tables.Session.SessionId
					, "="
					, Tables.WashEvent.SessionId
					, "INNER JOIN"
					, typeof(Tables.DesktopInfo)
					, "ON"
					, Tables.WashEvent.DesktopGuid
					, "="
					, Tables.DesktopInfo.DesktopGuid
					// privilage activity only
					, "WHERE"
					, Tables.WashEvent.Event
					/* DzSuex,DzSudo,
					 * (DzNewGroup) WASH_EVENT_ENTERED_NEWGROUP  Command RunAs UserAccount Group Member User entered Newgroup mode
					 * (dzscp) WASH_EVENT_SCP                    DMZ Client SCP command
				   */
					, "IN (1, 3, 4, 12)"
					// exclud default desktop
					, "AND"
					, Tables.DesktopInfo.DesktopName
					, "<>"
					, defaultDesktop

					// ok
					, String.IsNullOrEmpty(user)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", Tables.Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'")
					// ok
					, String.IsNullOrEmpty(machine)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", Tables.Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'")

					// time range
					, String.IsNullOrEmpty(timeSqlWashEvent)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlWashEvent))

					, ")"

					, "UNION"


					, "(SELECT"
					, "DISTINCT"
					, groupBy == "User"
						  ? SqlHelper.Build(Session.UserName)
						  : SqlHelper.Build(Session.MachineName)
					, "FROM"
					, typeof(Tables.Session)
					, "INNER JOIN"
					, typeof(Tables.Command)
					, "WITH (NOLOCK)"
					, "ON"
					, Tables.Session.SessionId
					, "="
					, Tables.Command.SessionId
					/* including dzsudo & dzdo commands.*/
					// privilage activity only
					, "WHERE ("
					, Tables.Command.Command
					, "LIKE"
					, "N'dzdo %'"
					, "OR"
					, Tables.Command.Command
					, "LIKE"
					, "N'sudo %')"


					// ok
					, String.IsNullOrEmpty(user)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", Tables.Session.UserName, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'")
					// ok
					, String.IsNullOrEmpty(machine)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", Tables.Session.MachineName, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'")
					// time range
					, String.IsNullOrEmpty(timeSqlCommand)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlCommand))

					, ")"


					, "UNION"




					, "(SELECT"
					, "DISTINCT"
					, groupBy == "User"
						  ? SqlHelper.Build(AuditTrailEvent.Username)
						  : SqlHelper.Build(AuditTrailEvent.Machine)
					, "FROM"
					, typeof(Tables.AuditTrailEvent)
					, "INNER JOIN"
                    , typeof(Tables.BaseAuditTrailEvent)
					, "ON"
                    , Tables.BaseAuditTrailEvent.Id
                    , "="
                    , Tables.AuditTrailEvent.Id
					, "INNER JOIN"
					, typeof(Tables.AuditEventStrings)
					, "ON"
					, Tables.AuditEventStrings.Id
					, "="
                    , Tables.BaseAuditTrailEvent.Id
					, "INNER JOIN"
					, typeof(Tables.AuditTrailCategory)
					, "ON"
                    , Tables.AuditTrailCategory.UniqueID
					, "="
                    , Tables.BaseAuditTrailEvent.CategoryID
					, "INNER JOIN"
					, typeof(Tables.AuditTrailProduct)
					, "ON"
                    , Tables.AuditTrailProduct.ProductID
					, "="
					, Tables.AuditTrailCategory.ProductID
					// privilage activity only
					, "WHERE"
					, Tables.AuditTrailProduct.Name
					, "="
					, string.Format("'{0}'", ZALMEVIK_SUITE_PRODUCTNAME)
					, "AND"
					, Tables.AuditTrailCategory.Category
					, "="
					, string.Format("'{0}'", DZWIN_CATEGORY)
					, "AND"
					/* event id 12,13 for wash startup/shutdown event */
					/*
						DA_AUDIT_DZN_EvtCode_SUPERPRIVILEGES         = 5,
						DA_AUDIT_DZN_EvtCode_ADMINPASSEXPIRED        = 6,
						DA_AUDIT_DZN_EvtCode_WASHSTARTUP             = 12,
						DA_AUDIT_DZN_EvtCode_WASHSHUTDOWN            = 13,
				   */
					, Tables.BaseAuditTrailEvent.EventID
					, "IN (5,6,12,13)"

					, String.IsNullOrEmpty(user)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", Tables.AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'")
					// ok
					, String.IsNullOrEmpty(machine)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", Tables.AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'")

					// time range
					, String.IsNullOrEmpty(timeSqlAuditEvent)
						  ? SqlHelper.Build(String.Empty)
						  : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSqlAuditEvent))

					, ")"
				);
			// Set to true by the catch blocks when the exception is rethrown. It stops the finally
			// block from calling SendResultsEnd.
			bool semCleanup = false;
			SqlConnection conn = null;
			// The record is built from the same groupBy as the query, so its single field matches
			// the selected column. It must exist before SendResultsStart, which takes its
			// metadata.
			var record = CreateDataRecord(groupBy);

			try
			{
				// Rows are read from the audit store database chosen by auditDatabaseId, not from
				// the context connection.
				conn = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
				conn.Open();

				SqlTrace.Trace(conn, "strSql = {0}", strSql);

				// The result set is started before the query runs. Any later SqlException is then
				// caught while IsSendingResults is true.
				SqlContext.Pipe.SendResultsStart(record);

				using (SqlCommand cmd = SqlHelper.CreateCommand(conn, strSql))
				{
					SqlDataReader reader = cmd.ExecuteReader();

					// On failure the command is cancelled before the reader is closed in finally.
					// Without the cancel, closing an open SqlDataReader reads and discards all the
					// rows that remain.
					try
					{
						while (reader.Read())
						{
							PublishDataRecord(reader, record, conn);

							SqlContext.Pipe.SendResultsRow(record);
						}
					}

					catch (Exception)
					{
						// If there is an exception of any type, issue a 
						// sql command to cancel the execution of the select 
						// command, then re-throw the exception.  The out will  
						// be closed in the finally block.
						cmd.Cancel();
						throw;
					}

					finally
					{
						reader.Close();
					}
				}
			}

			catch (SqlException ex)
			{
				// If there was an exception that was not caused by
				// attempting to write to the pipe, and if the 
				// StoredProcedure attrbute has stated to us that we 
				// want to use the in-built SqlError extraction routine
				// in that case, pass the SqlException to that routine. 
				// The extraction routine will call RaiseError 
				// outside of the current catch block.
				if (SqlContext.Pipe.IsSendingResults)
				{
					// If a valid IsSendResults flag was set in StoredProcedure 
					// attribute, and the routine failed during a 
					// writing operation, mark the exception for 
					// re-throwing later as other than an SqlException
					// and cancel the call to SqlPipe.SendResultsEnd 
					// in the clean-up code.
					// Note that we don't cancel the open connection
					// in the clean-up code.
					semCleanup = true;
					// re-throw this exception as <> SqlException
					throw;
				}

				// Otherwise, i.e. the IsSendResults flag was not set or
				// the error occurred outside a writing operation, 
				// call RaiseError with the error number and
				// message text from the SqlException.
				RaiseError(ErrorState.EmbeddedError,
								   $"{ex.Number} - {ex.Message}");
			}

			catch (Exception)
			{
				semCleanup = true;
				// re-throw the exception
				throw;
			}

			finally
			{
				// put you clean-up code in here.
				if (conn != null)
					conn.Close();

				// SendResultsEnd runs only if a result set was started and the failure, if any,
				// was a SqlException. After any other exception semCleanup is set, so the open
				// result set is not ended here.
				if (SqlContext.Pipe.IsSendingResults && !semCleanup)
					SqlContext.Pipe.SendResultsEnd();
			}
		}

		private static void RaiseError(ErrorState error, string msg)
		{
			var errorSeverity = Convert.ToInt32(error);
			string severity = errorSeverity.ToString();

			// Single quotes are doubled so the text stays one SQL literal, e.g. can't becomes
			// 'can''t'.
			string message = $"'{msg.Replace("'", "''")}'";

			// RAISERROR takes message, severity and state in that order. Severity is fixed at 16,
			// and the ErrorState value goes into the state position.
			string strSql = SqlHelper.Build("RAISERROR (", message, ",16,", severity, ")");

			using (var cmd = SqlHelper.CreateCommand(strSql))
				SqlContext.Pipe.ExecuteAndSend(cmd);
		}

#endregion

		/// <summary>
		/// Input Structure
		/// </summary>
		public struct Input
		{
			public string User;
			public string Machine;
			public string TimeSqlWashEvent;
			public string TimeSqlCommand;
			public string TimeSqlAuditEvent;
			public string GroupBy;
			public int AuditDatabaseId;

			public Input(string user
				, string machine
				, string timeSqlWashEvent
				, string timeSqlCommand
				, string timeSqlAuditEvent
				, string groupBy
				, int auditDatabaseId)
			{
				User = user;
				Machine = machine;
				TimeSqlWashEvent = timeSqlWashEvent;
				TimeSqlCommand = timeSqlCommand;
				TimeSqlAuditEvent = timeSqlAuditEvent;
				GroupBy = groupBy;
				AuditDatabaseId = auditDatabaseId;
			}
		}

		/// <summary>
		/// Executes the specified connection string.
		/// </summary>
		/// <param name="connectionString">The connection string.</param>
		/// <param name="input">The input.</param>
		/// <returns></returns>
		public static IEnumerable<QueryRun.Output> Execute(string connectionString
			, Input input)
		{
			const string storedProcedureName = "GroupByPrivilegedActivityReportQuery";

			int auditStoreId = -1;
			int auditDatabaseId = input.AuditDatabaseId;

			// Built from the same GroupBy as the procedure's query, so ordinal 0 maps to the
			// column it returns.
			var ordinalColumnMap = GetOrdinalToColumnMap(input.GroupBy);

			// Get Audit Store Database information from Audit Server DB by Audit StoreDatabase Id
			// to prepare to connect Audit Server DB
			AuditStoreDatabaseGetByIdV1.Output outputAuditStoreDatabase = StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output, AuditStoreDatabaseGetByIdV1.Variables>
				.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));

			// A zero or negative Count means no store database was found for the id, so nothing
			// further is queried.
			if (outputAuditStoreDatabase.Count <= 0)
			{
				string strError = string.Format("Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}", auditDatabaseId);
				throw new Exception(strError);
			}

			// Get Audit Store information from Audit Server DB by AuditStoreId
			// to audit store USE Audit Store Database.
			AuditStoreGetByIdV3.Output outputAuditStore = StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>
				.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(outputAuditStoreDatabase.AuditStoreId));

			// The store database must resolve to an existing audit store before the procedure is
			// called.
			if (outputAuditStore.Count <= 0)
			{
				string strError = string.Format("Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}", outputAuditStoreDatabase.AuditStoreId);
				throw new Exception(strError);
			}

			// From Now on, Audit Store Database should be USED
			auditStoreId = outputAuditStoreDatabase.AuditStoreId;

			using(var conn = new SqlConnection(connectionString))
			{
				conn.Open();

				using(var cmd = SqlHelper.CreateCommand(conn, storedProcedureName, true))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;

					// Parameter names must match the procedure's parameters.
					cmd.Parameters.AddWithValue("@user", input.User);
					cmd.Parameters.AddWithValue("@machine", input.Machine);

					cmd.Parameters.AddWithValue("@timeSqlWashEvent", input.TimeSqlWashEvent);
					cmd.Parameters.AddWithValue("@timeSqlCommand", input.TimeSqlCommand);
					cmd.Parameters.AddWithValue("@timeSqlAuditEvent", input.TimeSqlAuditEvent);
					cmd.Parameters.AddWithValue("@groupby", input.GroupBy);

					cmd.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
					cmd.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

					using(var reader = cmd.ExecuteReader())
					{
						while(reader.Read())
						{
							var element = QueryRun.Output.CreateFromQueryRunResult2(ordinalColumnMap, reader);
							// Rows for which no element is created are skipped rather than yielded
							// as null.
							if (element != null)
								yield return element;
						}
					}
				}
			}
		}
	}
}
