/*
 * Returns the distinct WashEvent rows recorded for one session, read from the audit store database
 * picked by auditDatabaseId. StoredProcedure runs the version check and the replay permission
 * check first, builds the query text, and only then opens a connection to the audit store and runs
 * the query through Execute. The session id reaches the query as a bound parameter taken from an
 * Input value, and any SqlException raised along the way is handed to RaiseError.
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
    /// Description of WindowsSessionGetModules.
    /// </summary>
    [Obsolete("19.35.0.0")]
    public class WindowsSessionGetModules : GatewayStoredProcedure
        <WindowsSessionGetModules, 
        WindowsSessionGetModules.Input, 
        WindowsSessionGetModules.Output, 
        WindowsSessionGetModules.Variables>
	{
        /// <summary>
        ///     Validate if the stored procedure can be executed
        /// </summary>
        /// <param name="clientVersion">Client version <see cref="VersionStamp"/></param>
        /// <param name="sessionId">ID of target session</param>
        /// <param name="auditDatabaseId">ID of audit store</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
			string clientVersion, 
			Guid sessionId, 
			int auditDatabaseId)
		{
			CheckVersion(clientVersion);

			if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
			{
				RaiseUnauthorizedException("You have no permission to replay this Windows session");
			}
			
			// The query text is fixed apart from the bound @SessionId, so it is built once before
			// any connection is opened.
			string sql = Build(
				"SELECT DISTINCT",
				AllColumns,
				"FROM",
				typeof(Tables.WashEvent),
				"WITH (NOLOCK)",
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
						// Parameters come from the Input fields, whose InputMapping positions 0
						// and 1 follow the order of SessionId and AuditDatabaseId in Variables;
						// keep the two in step when adding an input.
						command.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId)));
						   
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

			public Input(Guid sessionId, int auditDatabaseId)
			{
				SessionId = sessionId;
				AuditDatabaseId = auditDatabaseId;
			}
		}

		public struct Output
		{
			[ColumnMapping(typeof(Tables.WashEvent), 8)]
			public string Module;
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
			AuditDatabaseId
		}
	}
}
