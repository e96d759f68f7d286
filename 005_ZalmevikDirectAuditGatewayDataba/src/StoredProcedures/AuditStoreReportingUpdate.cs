using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>
	/// Sets IsReportingEnabled on one AuditStore row and reports through count how many rows
	/// changed.
	/// </summary>
	public class AuditStoreReportingUpdate : GatewayStoredProcedure<AuditStoreReportingUpdate, AuditStoreReportingUpdate.Input, AuditStoreReportingUpdate.Output, AuditStoreReportingUpdate.Variables>
	{
		#region Exposed by SqlProcedure

		/// <summary>
		/// Permission here is the global CanManageReporting, not one tied to the given id.
		/// </summary>
		[Common.SqlClr.StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(String	clientVersion, Int32	id, Boolean isReportingEnabled, out Int32 count)
		{
			// Version compatibility is checked before permission so an old client fails first on
			// version.
			CheckVersion(clientVersion);

			// Check if the user has permissions to execute this stored procedure.
			if (!CanManageReporting)
			{
				RaiseUnauthorizedException("You have no permission to execute AuditStoreReportingUpdate stored procedure.");
			}

			// Setup an out variable that we already know.
			count = 0;

			// Build query.
			// UPDATE [AuditStore] SET [IsReportingEnabled] = @IsReportingEnabled WHERE Id = @Id SET @Count = @@ROWCOUNT
			String sqlText = Build(
				"UPDATE", typeof(Tables.AuditStore),
				"SET", Tables.AuditStore.IsReportingEnabled, "=", Variables.IsReportingEnabled,
				"WHERE", Tables.AuditStore.Id, "=", Variables.Id,
				"SET", Variables.Count, "=@@ROWCOUNT");

			// Execute query.
			using (SqlCommand command = CreateCommand(sqlText))
			{
				// Add parameters to the command's collection of parameters.
				command.Parameters.AddRange(Parameters(new Input(id, isReportingEnabled)));

				// Execute query.
				SqlContext.Pipe.ExecuteAndSend(command);

				// Count is read from the output parameter after execution; an id matching no row
				// leaves count 0.
				SqlHelper.GetValue<Int32>(command, Variables.Count, ref count);
			}//using (SqlCommand command = CreateCommand(sqlText))
		}

		#endregion

		/// <summary>
		/// InputMapping indexes 0 and 1 must match the Id and IsReportingEnabled Variables values.
		/// </summary>
		public struct Input
		{
			[InputMapping(0)]
			public int Id;
			[InputMapping(1)]
			public bool IsReportingEnabled;

			public Input(int id, bool isReportingEnabled)
			{
				Id = id;
				IsReportingEnabled = isReportingEnabled;
			}
		}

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
			IsReportingEnabled = 1,
			[Variable(Direction.Output)]
			Count = 2,
		}
	}
}
