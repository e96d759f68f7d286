using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>
	/// Updates AgentSiteAffinity column in the AuditStore database table for the Audit Store site.
	/// </summary>
	public class AuditStoreAgentSiteAffinityUpdate : GatewayStoredProcedure<AuditStoreAgentSiteAffinityUpdate, AuditStoreAgentSiteAffinityUpdate.Input, AuditStoreAgentSiteAffinityUpdate.Output, AuditStoreAgentSiteAffinityUpdate.Variables>
	{
		#region Exposed by SqlProcedure

		/// <summary>
		/// Permission is checked against the audit store site of the given id before any update.
		/// </summary>
		[Common.SqlClr.StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(String	clientVersion, Int32	id, Boolean agentSiteAffinity, out Int32 count)
		{
			// A version mismatch stops the call before the permission check or update.
			CheckVersion(clientVersion);

			// Check if the user has permissions to execute this stored procedure.
			if (!CanManageAuditStoreSite(id))
			{
				// Execution is expected to stop here so no row is updated for an unauthorized
				// caller.
				RaiseUnauthorizedException("You have no permission to execute AuditStoreAgentSiteAffinityUpdate stored procedure.");
			}

			// Setup an out variable that we already know.
			count = 0;

			// Build query.
			// UPDATE [AuditStore] SET [AgentSiteAffinity] = @AgentSiteAffinity WHERE Id = @Id SET @Count = @@ROWCOUNT
			String sqlText = Build(
				"UPDATE", typeof(Tables.AuditStore),
				"SET", Tables.AuditStore.AgentSiteAffinity, "=", Variables.AgentSiteAffinity,
				"WHERE", Tables.AuditStore.Id, "=", Variables.Id,
				"SET", Variables.Count, "=@@ROWCOUNT");

			// Execute query.
			using (SqlCommand command = CreateCommand(sqlText))
			{
				// Add parameters to the command's collection of parameters.
				command.Parameters.AddRange(Parameters(new Input(id, agentSiteAffinity)));

				// Execute query.
				SqlContext.Pipe.ExecuteAndSend(command);

				// @@ROWCOUNT is captured right after the UPDATE; count is 1 for a matching id and
				// 0 otherwise.
				SqlHelper.GetValue<Int32>(command, Variables.Count, ref count);
			}//using (SqlCommand command = CreateCommand(sqlText))
		}

		#endregion

		/// <summary>
		/// InputMapping indexes 0 and 1 must equal the Id and AgentSiteAffinity Variables values.
		/// </summary>
		public struct Input
		{
			[InputMapping(0)]
			public int Id;
			[InputMapping(1)]
			public bool AgentSiteAffinity;

			public Input(int id, bool agentSiteAffinity)
			{
				Id = id;
				AgentSiteAffinity = agentSiteAffinity;
			}
		}

		/// <summary>
		/// Index 2 ties Count to the output Variables.Count parameter.
		/// </summary>
		public struct Output
		{
			[OutputMapping(2, SqlDbType.Int)]
			public int Count;
		}

		public enum Variables
		{
			[Variable(Direction.Input)]
			Id = 0,
			[Variable(Direction.Input)]
			AgentSiteAffinity = 1,
			[Variable(Direction.Output)]
			Count = 2,
		}
	}
}
