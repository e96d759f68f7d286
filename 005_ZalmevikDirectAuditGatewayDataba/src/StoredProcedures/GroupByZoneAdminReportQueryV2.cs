/*
 * Returns the distinct user names or machine names found in audit trail events, with a server-side
 * SQL CLR procedure that runs the query and a client-side iterator that calls that procedure. On
 * the server, StoredProcedure checks the client version and the caller's rights, then builds a
 * SELECT DISTINCT that joins event, category and event group tables. It runs that query against
 * the audit store database chosen by id and streams each row through the SQL pipe, using a record
 * shaped by CreateDataRecord. The groupBy string picks the single output column. Execute first
 * resolves the audit store database and its audit store, then calls the procedure and maps each
 * row with the ordinal map from GetOrdinalToColumnMap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>
	/// CLR Stored Procedure: GroupByZoneAdminReportQueryV2
	/// </summary>
	[ContainsStoredProcedure]
	public class GroupByZoneAdminReportQueryV2
	{
		/// <summary>Gets the columns.</summary>
		/// <param name="groupBy">The group by.</param>
		static Enum[] GetColumns(string groupBy)
		{
			// The comparison is exact and case-sensitive, so "user", null or "Machine" all select
			// the Machine column. CreateDataRecord and GetOrdinalToColumnMap both rely on this
			// choice matching the column picked in the query built in StoredProcedure.
			return groupBy == "User" ? new Enum[] {
				AuditTrailEvent.Username,
			} : new Enum[] {
				AuditTrailEvent.Machine,
			};
		}
		
		/// <summary>Stored procedures the specified input.</summary>
		/// <param name="clientVersion">The client version.</param>
		/// <param name="user">The user.</param>
		/// <param name="machine">The machine.</param>
		/// <param name="timeSql">The time SQL.</param>
		/// <param name="eventType">Type of the event.</param>
		/// <param name="groupBy">The group by.</param>
		/// <param name="auditStoreId">the audit store id</param>
		/// <param name="auditDatabaseId">the audit store database id</param>
		[SqlProcedure(Name = "GroupByZoneAdminReportQueryV2")]
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(
			string clientVersion,
			string user,
			string machine,
			string timeSql,
			string eventType,
			string groupBy,
			int auditStoreId,
			int auditDatabaseId)
		{
			// The version check runs before any rights lookup or query building.
			StoredProcedureHelper.CheckVersion(clientVersion);

			AccessRight accessRight = new AccessRight("context connection=true");

			// The error is raised only when the caller has neither the audit right nor the right
			// to manage the audit role.
			if (!accessRight.CanPerformAudit
				&& !accessRight.CanManageAuditRole)
			{
				byte errState = 127;
				// With the fixed severity 16 and state 127 this formats to RAISERROR('Access
				// denied.',16,127).
				string sql = string.Format("RAISERROR('{0}',16,{1})", "Access denied.", errState);
				using (SqlCommand cmd = SqlHelper.CreateCommand(sql))
				{
					SqlContext.Pipe.ExecuteAndSend(cmd);
				}
			}

			string winAuditFilter = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(WindowsAudit), isJoinable: false);
			string unixAuditFilter = accessRight.GetAuditTrailsWhereClause(auditDatabaseId, AuditTrailRight.Read, typeof(UnixAudit), isJoinable: false);
			// The Windows and Unix read filters are joined with OR inside parentheses, so they act
			// as one condition before the user, machine, time and event-type clauses are added
			// with AND.
			string zoneFilter = "(" + winAuditFilter + "OR" + unixAuditFilter + ")";
			
			// This is computed every time but only appended to the query when eventType is
			// non-empty.
			string where = AuditEventGetEvent.BuildAuditTrailEventGroupSql(eventType);

			// The whole query is wrapped in parentheses. User and machine values go into N'...'
			// literals after EscapeNormalString, so user "ann" adds AND Username = N'ann'. The
			// time clause is whatever GetFirstSQLString returns for timeSql.
			string strSql = SqlHelper.Build(
				"(SELECT",
				"DISTINCT",
				groupBy == "User" ? SqlHelper.Build(AuditTrailEvent.Username) : SqlHelper.Build(AuditTrailEvent.Machine),
				"FROM",
				typeof(AuditTrailEvent),
				"INNER JOIN",
				typeof(BaseAuditTrailEvent),
				"ON",
				BaseAuditTrailEvent.Id, "=", AuditTrailEvent.Id,
				"INNER JOIN",
				typeof(AuditTrailCategory),
				"ON",
				AuditTrailCategory.UniqueID, "=", BaseAuditTrailEvent.CategoryID,
				"INNER JOIN",
				typeof(BaseAuditEventGroup),
				"ON (",
				BaseAuditEventGroup.Category, "=", AuditTrailCategory.Category,
				"AND",
				BaseAuditEventGroup.EventID, "=", BaseAuditTrailEvent.EventID, ")",
				"WHERE",
				zoneFilter,
				string.IsNullOrEmpty(user) ? SqlHelper.Build("") : SqlHelper.Build("AND", AuditTrailEvent.Username, "=", "N'" + StringPredicate.EscapeNormalString(user) + "'"),
				string.IsNullOrEmpty(machine) ? SqlHelper.Build("") : SqlHelper.Build("AND", AuditTrailEvent.Machine, "=", "N'" + StringPredicate.EscapeNormalString(machine) + "'"),
				string.IsNullOrEmpty(timeSql) ? SqlHelper.Build("") : SqlHelper.Build("AND", StringPredicate.GetFirstSQLString(timeSql)),
				string.IsNullOrEmpty(eventType) ? string.Empty : where,
				")"
			);

			SqlConnection connection = null;
			// Set when an exception is being rethrown, so the finally block does not also call
			// SendResultsEnd.
			bool err = false;
			// One record is built up front for SendResultsStart and then reused for every row,
			// with PublishDataRecord overwriting its values each time.
			SqlDataRecord record = CreateDataRecord(groupBy);
			try
			{
				// The query runs on a separate connection to the audit store database, not on the
				// context connection used for the rights check.
				connection = new SqlConnection(accessRight.GetAuditStoreDatabaseConnectionStringById(auditDatabaseId));
				connection.Open();
				SqlTrace.Trace(connection, "strSql = {0}", strSql);
				// The result set is started before the command runs, so a query with no matches
				// still sends the column header with zero rows.
				SqlContext.Pipe.SendResultsStart(record);
				using (SqlCommand cmd = SqlHelper.CreateCommand(connection, strSql))
				{
					SqlDataReader reader = cmd.ExecuteReader();
					try
					{
						while (reader.Read())
						{
							PublishDataRecord(reader, record, connection);
							SqlContext.Pipe.SendResultsRow(record);
						}
					}
					catch (Exception)
					{
						// The command is cancelled before rethrowing, so the server stops
						// producing rows before the reader is closed in the finally block.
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
				// If streaming had already started, the exception is rethrown. Otherwise it
				// becomes a RAISERROR with state EmbeddedError and the text "number - message",
				// sent through the pipe.
				if (SqlContext.Pipe.IsSendingResults)
				{
					err = true;
					throw;
				}
				RaiseError(ErrorState.EmbeddedError, string.Format("{0} - {1}", ex.Number, ex.Message));
			}
			catch (Exception)
			{
				err = true;
				throw;
			}
			finally
			{
				if (connection != null)
					connection.Close();

				// SendResultsEnd is called only when a result set is open and no exception is
				// propagating.
				if (SqlContext.Pipe.IsSendingResults && !err)
				{
					SqlContext.Pipe.SendResultsEnd();
				}
			}
		}

		/// <summary> Raises the error. </summary>
		/// <param name="error">The error.</param>
		/// <param name="msg">The MSG.</param>
		static void RaiseError(ErrorState error, string msg)
		{
			// The state is the numeric byte value of the ErrorState member.
			string state = ((byte)error).ToString();
			// Single quotes are doubled so the message stays inside the string literal; for
			// example, can't becomes 'can''t'.
			string str = string.Format("'{0}'", msg.Replace("'", "''"));
			string sql = SqlHelper.Build("RAISERROR (", str, ",16,", state, ")");

			using (SqlCommand cmd = SqlHelper.CreateCommand(sql))
			{
				SqlContext.Pipe.ExecuteAndSend(cmd);
			}
		}

		/// <summary>Creates the data record.</summary>
		/// <param name="groupBy">The group by.</param>
		/// <returns>SqlDataRecord</returns>
		static SqlDataRecord CreateDataRecord(string groupBy)
		{
			List<SqlMetaData> metaDataList = new List<SqlMetaData>();

			// Enum values without a ColumnAttribute are skipped, which would leave the record with
			// fewer fields than the query returns.
			Enum[] columns = GetColumns(groupBy);
			foreach (Enum enumValue in columns)
			{
				FieldInfo field = enumValue.GetType().GetField(enumValue.ToString());
				ColumnAttribute columnAttribute = Attribute.GetCustomAttribute(field, typeof(ColumnAttribute))
					as ColumnAttribute;
				if (columnAttribute != null)
				{
					// For Decimal columns MaxLength is used as the precision with scale 0, so
					// MaxLength must be set for them.
					if (columnAttribute.Type == SqlDbType.Decimal)
					{
						// The column name is SqlHelper.Build of the enum value, trimmed.
						metaDataList.Add(new SqlMetaData(SqlHelper.Build(enumValue).Trim(), columnAttribute.Type,
							(byte)(columnAttribute.MaxLength.Value), 0));
					}
					else
					{
						metaDataList.Add(columnAttribute.MaxLength.HasValue ?
							new SqlMetaData(SqlHelper.Build(enumValue).Trim(), columnAttribute.Type, columnAttribute.MaxLength.Value)
							: new SqlMetaData(SqlHelper.Build(enumValue).Trim(), columnAttribute.Type));
					}
				}
			}

			SqlDataRecord record = new SqlDataRecord(metaDataList.ToArray());

			return record;
		}

		/// <summary>Publishes the data record.</summary>
		/// <param name="reader">The reader.</param>
		/// <param name="record">The record.</param>
		/// <param name="conn">The conn.</param>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Throws an exception")]
		static void PublishDataRecord(SqlDataReader reader, SqlDataRecord record, SqlConnection conn)
		{
			// Values are copied by ordinal for the first FieldCount columns, so the query's column
			// order must match the record built by CreateDataRecord.
			int numRecordField = record.FieldCount;
			SqlTrace.Trace(conn, "numRecordField = {0}", numRecordField);

			object[] values = new object[numRecordField];

			for (int iRecord = 0; iRecord < numRecordField; iRecord++)
			{
				values[iRecord] = reader[iRecord];
				// A database NULL arrives as DBNull, so GetType still returns a type here.
				SqlTrace.Trace(conn, "iRecord={0} value={1} type={2}", iRecord, values[iRecord], values[iRecord].GetType());
			}
			record.SetValues(values);
		}

		/// <summary>Gets the ordinal to column map.</summary>
		/// <param name="groupBy">The group by.</param>
		static Dictionary<int, Enum> GetOrdinalToColumnMap(string groupBy)
		{
			// With the one-column lists from GetColumns, this map always has one entry, ordinal 0.
			Dictionary<int, Enum> ordinalToColumn = new Dictionary<int, Enum>();
			Enum[] columns = GetColumns(groupBy);
			for (int iColumn = 0; iColumn < columns.Length; ++iColumn)
			{
				ordinalToColumn[iColumn] = columns[iColumn];
			}

			return ordinalToColumn;
		}

		/// <summary>
		/// Bundles the arguments for Execute. The audit store id is not part of it, because Execute
		/// resolves that from the database id.
		/// </summary>
		public struct Input
		{
			public string User;
			public string Machine;
			public string TimeSql;
			public string EventType;
			public string GroupBy;
			public int AuditDatabaseId;
			public Input(string user, string machine, string timeSql, string eventType, string groupBy, int auditDatabaseId)
			{
				User = user;
				Machine = machine;
				TimeSql = timeSql;
				EventType = eventType;
				GroupBy = groupBy;
				AuditDatabaseId = auditDatabaseId;
			}
		}

		/// <summary>
		/// This is an iterator, so none of the lookups, the connection or the query run until the
		/// caller starts enumerating.
		/// </summary>
		public static IEnumerable<QueryRun.Output> Execute(string connectionString, Input input)
		{
			// These are set in the try block below and released in the 
			// finally block, also if the caller decides not to 
			// entirely evaluate the enumerable returned by this method. 
			SqlConnection connection = null;
			SqlCommand command = null;
			SqlDataReader reader = null;
			try
			{

				int auditDatabaseId = input.AuditDatabaseId;
				// retrieve AuditStoreId through auditStoreDatabaseGetById
				int auditStoreId = -1;
				Dictionary<int, Enum> ordinalToColumnMap = GetOrdinalToColumnMap(input.GroupBy);

				AuditStoreDatabaseGetByIdV1.Output auditStoreDatabaseGetByIdOutput =
					StoredProcedure<AuditStoreDatabaseGetByIdV1, AuditStoreDatabaseGetByIdV1.Input, AuditStoreDatabaseGetByIdV1.Output,
						AuditStoreDatabaseGetByIdV1.Variables>.ExecuteNonQuery(connectionString, new AuditStoreDatabaseGetByIdV1.Input(auditDatabaseId));

				// A count of zero or less means no audit store database has that id, and the
				// enumeration fails before any connection is opened.
				if (auditStoreDatabaseGetByIdOutput.Count <= 0)
				{
					string message = string.Format(CultureInfo.CurrentCulture,
						"Failed to get Audit Store Database information from Audit Server. The Audit Store Database id is: {0}",
						auditDatabaseId);
					throw new Exception(message);
				}

				AuditStoreGetByIdV3.Output auditStoreGetByIdOutput =
					StoredProcedure<AuditStoreGetByIdV3, AuditStoreGetByIdV3.Input, AuditStoreGetByIdV3.Output, AuditStoreGetByIdV3.Variables>
					.ExecuteNonQuery(connectionString, new AuditStoreGetByIdV3.Input(auditStoreDatabaseGetByIdOutput.AuditStoreId));

				if (auditStoreGetByIdOutput.Count <= 0)
				{
					string message = string.Format(CultureInfo.CurrentCulture,
						"Failed to get Audit Store information from Audit Server. The Audit Store id is: {0}",
						auditStoreDatabaseGetByIdOutput.AuditStoreId);
					throw new Exception(message);
				}

				// The store id comes from the database lookup, and it is used only after the
				// second lookup confirmed that the store exists.
				auditStoreId = auditStoreDatabaseGetByIdOutput.AuditStoreId;
				
				connection = new SqlConnection(connectionString);
				connection.Open();

				command = SqlHelper.CreateCommand(connection, "GroupByZoneAdminReportQueryV2", true);

				command.CommandType = System.Data.CommandType.StoredProcedure;
				// Parameter values are passed as-is, so null or empty strings reach the procedure
				// and there turn off their filter.
				command.Parameters.AddWithValue("@user", input.User);
				command.Parameters.AddWithValue("@machine", input.Machine);
				command.Parameters.AddWithValue("@timeSql", input.TimeSql);
				command.Parameters.AddWithValue("@eventType", input.EventType);
				command.Parameters.AddWithValue("@groupby", input.GroupBy);
				command.Parameters.AddWithValue("@AuditStoreId", auditStoreId);
				command.Parameters.AddWithValue("@auditDatabaseId", input.AuditDatabaseId);

				reader = command.ExecuteReader();

				while (reader.Read())
				{
					QueryRun.Output output = QueryRun.Output.CreateFromQueryRunResult2(ordinalToColumnMap, reader);

					// When CreateFromQueryRunResult2() method can't read from 
					// the reader, for example due to data corruption.
					if (output == null)
					{
						// Rows that cannot be converted are dropped, so the caller may receive
						// fewer outputs than the procedure returned.
						continue;
					}

					yield return output;
				}
			}
			finally
			{
				// Runs when the enumeration completes or when the caller 
				// disposes of this enumerable early.

				if (reader != null)
					reader.Close();
				// Resources are released in reverse order of creation: reader, then command, then
				// connection.
				if (command != null)
					command.Dispose();
				if (connection != null)
					connection.Dispose();
			}
		}
	}
}
