using System;
using System.Data.SqlClient;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>
	/// Lists Active Database History of an Audit Store.
	/// </summary>
	public class AuditStoreActiveDatabaseHistoryList : GatewayStoredProcedure<AuditStoreActiveDatabaseHistoryList, AuditStoreActiveDatabaseHistoryList.Input, AuditStoreActiveDatabaseHistoryList.Output, AuditStoreActiveDatabaseHistoryList.Variables>
	{
		#region Exposed by SqlProcedure

		/// <summary>
		/// Lists Active Database History of an Audit Store.
		/// </summary>
		/// <param name="clientVersion">A string in format *.*.*.*.</param>
		/// <param name="auditStoreId">ID of the Audit Store object to list history for.</param>
		[Common.SqlClr.StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, int auditStoreId)
		{
			// Check if stored procedure version is compatible with the client.
			CheckVersion(clientVersion);

			// Build query.
			string sqlText = Build(
				"SELECT", List(Tables.AuditStoreActiveDatabaseHistory.Guid, Tables.AuditStoreActiveDatabaseHistory.ActiveTime),
				"FROM", typeof(Tables.AuditStoreActiveDatabaseHistory),
				"WHERE", Tables.AuditStoreActiveDatabaseHistory.AuditStoreId, "=", Variables.AuditStoreId,
				"ORDER BY", Tables.AuditStoreActiveDatabaseHistory.ActiveTime);

			// Execute query.
			using (SqlCommand command = CreateCommand(sqlText))
			{
				// Add parameters to the command's collection of parameters.
				command.Parameters.AddRange(Parameters(new Input(auditStoreId)));

				// Execute query and send result to the client.
				SqlContext.Pipe.ExecuteAndSend(command);
			}
		}

		#endregion

		/// <summary>
		/// The InputMapping index pairs AuditStoreId with Variables.AuditStoreId (0), which the
		/// query uses as its parameter.
		/// </summary>
		public struct Input
		{
			[InputMapping(0)]
			public int AuditStoreId;

			public Input(int auditStoreId)
			{
				AuditStoreId = auditStoreId;
			}
		}

		/// <summary>
		/// Rows arrive sorted by ActiveTime ascending, so the last row is the most recent active
		/// database.
		/// </summary>
		public struct Output
		{
			[ColumnMapping(typeof(Tables.AuditStoreActiveDatabaseHistory), 2)]
			public Guid Guid;
			[ColumnMapping(typeof(Tables.AuditStoreActiveDatabaseHistory), 3)]
			public DateTime ActiveTime;
		}

		/// <summary>
		/// No permission check guards this procedure; only the client version is checked.
		/// </summary>
		public enum Variables
		{
			[Variable(Direction.Input)]
			AuditStoreId = 0,
		}
	}
}
