using Zalmevik.DirectAudit.Common.SqlClr;
namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
	/// <summary>
	/// Adds or updates Agent record.
	/// </summary>
	public class AgentAddOrUpdate : ReportingStoredProcedure<AgentAddOrUpdate, AgentAddOrUpdate.Input, AgentAddOrUpdate.Output, AgentAddOrUpdate.Variables>
	{
		/// <summary>
		/// Runs as a SQL CLR procedure under the attribute's identity and caller settings. The
		/// clientVersion argument is checked first, so a caller with a mismatched version fails
		/// before any SQL is built or run. Every other argument maps onto one Agent column, and the
		/// record is keyed by agentSid alone.
		/// </summary>
		[Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy="reportingengine")]
		public static void StoredProcedure(System.String clientVersion, System.Byte[] agentSid, System.Byte[] collectorSid, System.String auditMachineName, System.String ipAddress, System.Int32 updateInterval, System.DateTime startupTime, System.DateTime lastUpdateTime, System.Byte state, System.String stateDescription, System.Byte type, out System.Int32 count)
		{
			// Check Version
			CheckVersion(clientVersion);

			// Build statement
			string sql = Build
			(
				"IF NOT EXISTS(SELECT", ReportingDatabase.Tables.Agent.AgentSid, "FROM", typeof(ReportingDatabase.Tables.Agent), "WHERE", ReportingDatabase.Tables.Agent.AgentSid, "=", Variables.AgentSid, ")", "BEGIN",
					"INSERT INTO", typeof(ReportingDatabase.Tables.Agent), "(", List
					(
						Tables.Agent.AgentSid,
						Tables.Agent.CollectorSid,
						Tables.Agent.AuditMachineName,
						Tables.Agent.IPAddress,
						Tables.Agent.UpdateInterval,
						Tables.Agent.StartupTime,
						Tables.Agent.LastUpdateTime,
						Tables.Agent.State,
						Tables.Agent.StateDescription,
						Tables.Agent.Type
					),
					") VALUES(", List
					(
						Variables.AgentSid,
						Variables.CollectorSid,
						Variables.AuditMachineName,
						Variables.IPAddress,
						Variables.UpdateInterval,
						Variables.StartupTime,
						Variables.LastUpdateTime,
						Variables.State,
						Variables.StateDescription,
						Variables.Type
					),
					")",
				"END ELSE",
				"BEGIN",
					"UPDATE", typeof(ReportingDatabase.Tables.Agent), "SET", List
					(
						ToSql(Tables.Agent.CollectorSid, "=", Variables.CollectorSid),
						ToSql(Tables.Agent.AuditMachineName, "=", Variables.AuditMachineName),
						ToSql(Tables.Agent.IPAddress, "=", Variables.IPAddress),
						ToSql(Tables.Agent.UpdateInterval, "=", Variables.UpdateInterval),
						ToSql(Tables.Agent.StartupTime, "=", Variables.StartupTime),
						ToSql(Tables.Agent.LastUpdateTime, "=", Variables.LastUpdateTime),
						ToSql(Tables.Agent.State, "=", Variables.State),
						ToSql(Tables.Agent.StateDescription, "=", Variables.StateDescription),
						ToSql(Tables.Agent.Type, "=", Variables.Type)
					),
					"WHERE", ReportingDatabase.Tables.Agent.AgentSid, "=", Variables.AgentSid, 
				"END",
				"SET", Variables.Count, "=@@ROWCOUNT"
			);

			// Create command
			using (var command = CreateCommand(sql))
			{
				// Define parameters
				command.Parameters.AddRange
				(
					Parameters
					(
						new Input(agentSid, collectorSid, auditMachineName, ipAddress, updateInterval, startupTime, lastUpdateTime, state, stateDescription, type)
					)
					.DefineReferenceTableColumn(Variables.AgentSid,
						Tables.Agent.AgentSid
					)
					.DefineReferenceTableColumn(Variables.CollectorSid,
						Tables.Agent.CollectorSid
					)
					.DefineReferenceTableColumn(Variables.AuditMachineName,
						Tables.Agent.AuditMachineName
					)
					.DefineReferenceTableColumn(Variables.IPAddress,
						Tables.Agent.IPAddress
					)
					.DefineReferenceTableColumn(Variables.UpdateInterval,
						Tables.Agent.UpdateInterval
					)
					.DefineReferenceTableColumn(Variables.StartupTime,
						Tables.Agent.StartupTime
					)
					.DefineReferenceTableColumn(Variables.LastUpdateTime,
						Tables.Agent.LastUpdateTime
					)
					.DefineReferenceTableColumn(Variables.State,
						Tables.Agent.State
					)
					.DefineReferenceTableColumn(Variables.StateDescription,
						Tables.Agent.StateDescription
					)
					.DefineReferenceTableColumn(Variables.Type,
						Tables.Agent.Type
					)
				);

				// Execute command
				Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(command);

				// Initialize pointers and get the output values
				count = new System.Int32();
				// The count comes from @@ROWCOUNT, which is read right after the INSERT or UPDATE
				// branch. It is 1 when a new agent row is inserted and 1 when an existing one is
				// updated, so the count alone does not tell which branch ran. If a statement is
				// added between END and the SET, @@ROWCOUNT will report that statement instead.
				// The count is set to zero beforehand, so it keeps that value if the helper leaves
				// it unchanged.
				Common.SqlClr.SqlHelper.GetValue(command, Variables.Count, ref count);

			}
		}

		/// <summary>
		/// Declares input parameters.
		/// </summary>
		public struct Input
		{
			/// <summary>
			/// Declares @AgentSid input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(0)]
			public System.Byte[] AgentSid;
			/// <summary>
			/// Declares @CollectorSid input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(1)]
			public System.Byte[] CollectorSid;
			/// <summary>
			/// Declares @AuditMachineName input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(2)]
			public System.String AuditMachineName;
			/// <summary>
			/// Declares @IPAddress input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(3)]
			public System.String IPAddress;
			/// <summary>
			/// Declares @UpdateInterval input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(4)]
			public System.Int32 UpdateInterval;
			/// <summary>
			/// Declares @StartupTime input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(5)]
			public System.DateTime StartupTime;
			/// <summary>
			/// Declares @LastUpdateTime input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(6)]
			public System.DateTime LastUpdateTime;
			/// <summary>
			/// Declares @State input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(7)]
			public System.Byte State;
			/// <summary>
			/// Declares @StateDescription input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(8)]
			public System.String StateDescription;
			/// <summary>
			/// Declares @Type input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(9)]
			public System.Byte Type;

			/// <summary>
			/// The argument order here must match the InputMapping indexes 0 to 9 on the fields,
			/// and the Variables enum must list the same order. Output Count takes index 10, right
			/// after the last input. If a column is added in one place but not the others,
			/// parameters can shift onto the wrong column.
			/// </summary>
			public Input(
				// Attribute initializers
				System.Byte[] agentSid,
				System.Byte[] collectorSid,
				System.String auditMachineName,
				System.String ipAddress,
				System.Int32 updateInterval,
				System.DateTime startupTime,
				System.DateTime lastUpdateTime,
				System.Byte state,
				System.String stateDescription,
				System.Byte type
			)
			{
				// Attribute assignments.
				AgentSid = agentSid;
				// The SID arrays are stored by reference, so a caller that changes the array
				// before execution changes what gets written.
				CollectorSid = collectorSid;
				AuditMachineName = auditMachineName;
				IPAddress = ipAddress;
				UpdateInterval = updateInterval;
				StartupTime = startupTime;
				LastUpdateTime = lastUpdateTime;
				State = state;
				StateDescription = stateDescription;
				Type = type;
			}
		}

		/// <summary>
		/// Declares output parameters.
		/// </summary>
		public struct Output
		{
			/// <summary>
			/// Declares @Count output parameter.
			/// </summary>
			[Common.SqlClr.OutputMapping(10, System.Data.SqlDbType.Int)]
			public System.Int32 Count;
		}

		/// <summary>
		/// Declares column references.
		/// </summary>
		public enum Variables
		{
			/// <summary>
			/// Declares @AgentSid column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			AgentSid,
			/// <summary>
			/// Declares @CollectorSid column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			CollectorSid,
			/// <summary>
			/// Declares @AuditMachineName column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			AuditMachineName,
			/// <summary>
			/// Declares @IPAddress column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			IPAddress,
			/// <summary>
			/// Declares @UpdateInterval column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			UpdateInterval,
			/// <summary>
			/// Declares @StartupTime column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			StartupTime,
			/// <summary>
			/// Declares @LastUpdateTime column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			LastUpdateTime,
			/// <summary>
			/// Declares @State column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			State,
			/// <summary>
			/// Declares @StateDescription column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			StateDescription,
			/// <summary>
			/// Declares @Type column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			Type,
			/// <summary>
			/// Declares @Count column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Output)]
			Count,
		}
	}
}
