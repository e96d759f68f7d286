/*
 * For one session, finds the first WashEvent row of each process id and returns it, optionally
 * limited to one module. A common table expression groups the session's WashEvent rows by Pid and
 * keeps the smallest SequenceNumber of each group. The outer query then joins back to WashEvent on
 * Pid and that number to fetch the full row. The query text is assembled before the connection
 * opens and is run against the audit store chosen by auditDatabaseId, with SqlExceptions handed to
 * RaiseError.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Description of WindowsSessionGetProcesses.
    /// </summary>
    [Obsolete("19.35.0.0")]
    public class WindowsSessionGetProcesses : GatewayStoredProcedure
        <WindowsSessionGetProcesses, 
        WindowsSessionGetProcesses.Input, 
        WindowsSessionGetProcesses.Output, 
        WindowsSessionGetProcesses.Variables>
	{
        /// <summary>
        ///     Validate if the stored procedure can be executed
        /// </summary>
        /// <param name="clientVersion">Client version <see cref="VersionStamp"/></param>
        /// <param name="sessionId">ID of target session</param>
        /// <param name="auditDatabaseId">ID of audit store</param>
        /// <param name="module">Module name</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
			string clientVersion,
			Guid sessionId,
			int auditDatabaseId,
			string module)
		{
			CheckVersion(clientVersion);

			if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
			{
				RaiseUnauthorizedException("You have no permission to replay this Windows session");
			}

			// Example: if Pid 7 has rows with sequence numbers 12, 15 and 20 in this session, the
			// expression yields (7, 12), and the outer query returns the row with sequence 12.
			string sql =
				ToSql("WITH Processes AS",
				"(",
				"SELECT",
				Tables.WashEvent.Pid,
				", MIN(",
				Tables.WashEvent.SequenceNumber,
				") AS SmallestSequenceNumber",
				"FROM",
				typeof(Tables.WashEvent),
				"WITH (NOLOCK)",
				"WHERE",
				Tables.WashEvent.SessionId,
				"=",
				Variables.SessionId);

			// A null or empty module leaves the filter out, so every process of the session is
			// listed. The clause has to come before GROUP BY, because it narrows the rows that the
			// minimum is taken over.
			if(!string.IsNullOrEmpty(module))
			{
				sql +=
					ToSql("AND",
					Tables.WashEvent.Module,
					"=",
					Variables.Module);
			}

			// The join matches only on Pid and SequenceNumber, so the outer WHERE repeats the
			// session filter to keep out rows of other sessions that share the same pair.
			sql +=
				ToSql("GROUP BY",
				Tables.WashEvent.Pid,
				")",
				"SELECT",
				AllColumns,
				"FROM Processes WITH (NOLOCK) LEFT JOIN",
				typeof(Tables.WashEvent),
				"WITH (NOLOCK)",
				"ON Processes.Pid = ",
				Tables.WashEvent.Pid,
				"AND Processes.SmallestSequenceNumber =",
				Tables.WashEvent.SequenceNumber,
				"WHERE",
				Tables.WashEvent.SessionId,
				"=",
				Variables.SessionId);

			try
			{
				// Open SP execution context and commands
				string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
				using(SqlConnection connection = new SqlConnection(connectionString))
				{
					connection.Open();

					using(SqlCommand command = CreateCommand(connection, sql))
					{
						command.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId, module)));
						
						Execute(command);
					}
				}
			}
			catch(SqlException exception)
			{
				RaiseError(exception);
			}
		}

		public struct Input
		{
			[InputMapping(0)]
			public Guid SessionId;

			[InputMapping(1)]
			public int AuditDatabaseId;
			
			[InputMapping(2)]
			public string Module;

			public Input(Guid sessionId, int auditDatabaseId, string module)
			{
				SessionId = sessionId;
				AuditDatabaseId = auditDatabaseId;
				Module = module;
			}
		}

		public struct Output
		{
			[ColumnMapping(typeof(Tables.WashEvent), 6)]
			public long Pid;

			[ColumnMapping(typeof(Tables.WashEvent), 8)]
			public string Module;

			[ColumnMapping(typeof(Tables.WashEvent), 9)]
			public string Text;
		}

		public enum Variables
		{
			/// <summary>
			/// ID of target session
			/// </summary>
			[Variable(Direction.Input)]
			SessionId,
			/// <summary>
			/// ID of audit store
			/// </summary>
			[Variable(Direction.Input)]
			AuditDatabaseId,
			[Variable(Direction.Input)]
			Module
		}
	}
}
