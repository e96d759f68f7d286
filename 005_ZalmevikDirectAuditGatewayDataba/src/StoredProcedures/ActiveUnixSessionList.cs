using System;
using System.Data.SqlClient;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>
	/// Gets list of active unix sessions for one Audit Store.
	/// </summary>
	public class ActiveUnixSessionList : GatewayStoredProcedure<ActiveUnixSessionList, ActiveUnixSessionList.Input, ActiveUnixSessionList.Output, ActiveUnixSessionList.Variables>
	{
		#region Exposed by SqlProcedure

		/// <summary>
		/// Exposed to SQL Server as ActiveUnixSessionList; runs as local system for callers allowed
		/// as "user", after the version and audit store database permission checks below.
		/// </summary>
		[Microsoft.SqlServer.Server.SqlProcedure(Name = "ActiveUnixSessionList")]
		[Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, int auditDatabaseId)
		{
			// Check if the client is compatible with the gateway database schema.
			CheckVersion(clientVersion);

			// Check if the user has permissions to execute this stored procedure.
			if (!CanManageAuditStoreDatabase(auditDatabaseId))
			{
				// Execution is expected to stop here; the query below must not run for a caller
				// without permission.
				RaiseUnauthorizedException("You have no permission to execute ActiveUnixSessionList stored procedure.");
			}

			// Build query.
			//
			// WITH AgentConnectedStatus AS (SELECT AgentSid,
			// CASE WHEN DATEDIFF(SECOND, LastUpdateTime, GETUTCDATE()) > UpdateInterval + 1 THEN 0 ELSE 1 END AS AgentConnected
			// FROM [Agent])
			// SELECT SessionId, Zone, MachineName, MachineAddress, MachinePrincipal, Session.AgentSid, StartTime, UserName, UnixName, DisplayName,
			// IsAdUser, AdUserSid, Tty, ClientName, ClientAddress, State, EndTime FROM [Session] LEFT JOIN [AgentConnectedStatus]
			// ON [Session].AgentSid=[AgentConnectedStatus].AgentSid WHERE SessionType=<Unix> AND State=<InProgress>
			// AND [AgentConnectedStatus].AgentConnected=1 OR (Tty = 'pass-through' AND SessionType = <Unix>)
			string sqlText = Build(
				"WITH", typeof(AgentConnectedStatus), "AS (",
					"SELECT", SqlHelper.List(
						Tables.Agent.AgentSid,
						SqlHelper.Build("CASE WHEN DATEDIFF(SECOND,", Tables.Agent.LastUpdateTime, ", GETUTCDATE()) >", Tables.Agent.UpdateInterval, "+ 1", "THEN 0 ELSE 1 END AS", AgentConnectedStatus.AgentConnected.ToString())),
					"FROM", typeof(Tables.Agent), ")",
				"SELECT", Tables.Session.SessionId, ",", Tables.Session.Zone, ",", Tables.Session.MachineName, ",", Tables.Session.MachineAddress, ",", Tables.Session.MachinePrincipal, ",", Tables.Session.AgentSid, ",",
					Tables.Session.StartTime, ",", Tables.Session.UserName, ",", Tables.Session.UnixName, ",", Tables.Session.DisplayName, ",", Tables.Session.IsAdUser, ",",
					Tables.Session.AdUserSid, ",", Tables.Session.Tty, ",", Tables.Session.ClientName, ",", Tables.Session.ClientAddress, ",", Tables.Session.State, ",", Tables.Session.EndTime,
				"FROM", typeof(Tables.Session),
				"LEFT JOIN", typeof(AgentConnectedStatus), "ON", Tables.Session.AgentSid, "=", AgentConnectedStatus.AgentSid,
				"WHERE", Tables.Session.SessionType, "=", SessionType.Unix, "AND", Tables.Session.State, "=", State.InProgress,
				"AND", AgentConnectedStatus.AgentConnected, "=1 OR (",
				Tables.Session.Tty, "= 'pass-through' AND", Tables.Session.SessionType, "=", SessionType.Unix, ")");

			// The query runs against the audit store database named by auditDatabaseId, not the
			// gateway database, so it opens its own connection instead of the context connection.
			string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

			// Execute query.
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				// The connection must be open before the command is created and executed on it.
				connection.Open();

				// The query embeds no parameter placeholders; SessionType and State are written
				// into the text as literals.
				using (SqlCommand command = CreateCommand(connection, sqlText))
				{
					// Because AND binds tighter than OR, pass-through Unix sessions are returned
					// whatever their State or agent status; other Unix sessions need InProgress
					// state and an agent seen within UpdateInterval + 1 seconds, e.g. interval 60
					// means a last update over 61 seconds ago counts as disconnected.
					Execute(command);
				}
			}
		}

		#endregion

		public struct Input
		{
			[InputMapping(0)]
			public int AuditDatabaseId;

			public Input(int auditDatabaseId)
			{
				AuditDatabaseId = auditDatabaseId;
			}
		}

		/// <summary>
		/// Column mapping indexes refer to Session table column positions, not to the SELECT order.
		/// </summary>
		public struct Output
		{
			[ColumnMapping(typeof(Tables.Session), 5)]
			public Guid SessionId;
			[ColumnMapping(typeof(Tables.Session), 1)]
			public Guid Zone;
			[ColumnMapping(typeof(Tables.Session), 2)]
			public string MachineName;
			[ColumnMapping(typeof(Tables.Session), 3)]
			public long MachineAddress;
			[ColumnMapping(typeof(Tables.Session), 4)]
			public string MachinePrincipal;
			[ColumnMapping(typeof(Tables.Session), 7)]
			public byte[] AgentSid;
			[ColumnMapping(typeof(Tables.Session), 9)]
			public DateTime StartTime;
			[ColumnMapping(typeof(Tables.Session), 11)]
			public string UserName;
			[ColumnMapping(typeof(Tables.Session), 12)]
			public string UnixName;
			[ColumnMapping(typeof(Tables.Session), 13)]
			public string DisplayName;
			[ColumnMapping(typeof(Tables.Session), 14)]
			public bool IsAdUser;
			[ColumnMapping(typeof(Tables.Session), 15)]
			public byte[] AdUserSid;
			[ColumnMapping(typeof(Tables.Session), 16)]
			public string Tty;
			[ColumnMapping(typeof(Tables.Session), 17)]
			public string ClientName;
			[ColumnMapping(typeof(Tables.Session), 18)]
			public long ClientAddress;
			[ColumnMapping(typeof(Tables.Session), 19)]
			public int State;
			[ColumnMapping(typeof(Tables.Session), 20)]
			public DateTime? EndTime;
		}

		/// <summary>
		/// The Variable value must match the InputMapping index of the Input field.
		/// </summary>
		public enum Variables
		{
			[Variable(Direction.Input)]
			AuditDatabaseId = 0,
		}
	}
}
