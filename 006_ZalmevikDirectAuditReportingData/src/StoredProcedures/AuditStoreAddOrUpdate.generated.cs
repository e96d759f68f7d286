using Zalmevik.DirectAudit.Common.SqlClr;
namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
	/// <summary>
	/// Adds or updates AuditStore record.
	/// </summary>
	public class AuditStoreAddOrUpdate : ReportingStoredProcedure<AuditStoreAddOrUpdate, AuditStoreAddOrUpdate.Input, AuditStoreAddOrUpdate.Output, AuditStoreAddOrUpdate.Variables>
	{
		/// <summary>
		/// The record is keyed by guid, and the guid is never updated once the row exists. Name,
		/// the two trusted flags and auditServerDatabaseId are overwritten on every call for an
		/// existing guid. After an insert or an update, id returns the identity value of the row. For
		/// any other outcome it stays -1.
		/// </summary>
		[Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy="reportingengine")]
		public static void StoredProcedure(System.String clientVersion, System.Guid guid, System.String name, System.Boolean trustedAgentEnabled, System.Boolean trustedCollectorEnabled, System.Int32 auditServerDatabaseId, out System.Int32 id, out System.Int32 count)
		{
			// Check Version
			CheckVersion(clientVersion);

			// Initialize Output
			id = -1;
			// The id of -1 is the value callers see when no insert happened, so the output is only
			// overwritten when the branch below runs.
			count = new System.Int32();

			// The order of the trailing SETs matters. @@ROWCOUNT is captured first, because SET
			// itself resets @@ROWCOUNT. Id is read second, from the row with the guid. For example,
			// on an insert the outputs are Count=1 and Id=the new key.
			string sql = Build
			(
				"IF NOT EXISTS(SELECT", ReportingDatabase.Tables.AuditStore.Guid, "FROM", typeof(ReportingDatabase.Tables.AuditStore), "WHERE", ReportingDatabase.Tables.AuditStore.Guid, "=", Variables.Guid, ")", "BEGIN",
					"INSERT INTO", typeof(ReportingDatabase.Tables.AuditStore), "(", List
					(
						Tables.AuditStore.Guid,
						Tables.AuditStore.Name,
						Tables.AuditStore.TrustedAgentEnabled,
						Tables.AuditStore.TrustedCollectorEnabled,
						Tables.AuditStore.AuditServerDatabaseId
					),
					") VALUES(", List
					(
						Variables.Guid,
						Variables.Name,
						Variables.TrustedAgentEnabled,
						Variables.TrustedCollectorEnabled,
						Variables.AuditServerDatabaseId
					),
					")",
				"END ELSE",
				"BEGIN",
					"UPDATE", typeof(ReportingDatabase.Tables.AuditStore), "SET", List
					(
						ToSql(Tables.AuditStore.Name, "=", Variables.Name),
						ToSql(Tables.AuditStore.TrustedAgentEnabled, "=", Variables.TrustedAgentEnabled),
						ToSql(Tables.AuditStore.TrustedCollectorEnabled, "=", Variables.TrustedCollectorEnabled),
						ToSql(Tables.AuditStore.AuditServerDatabaseId, "=", Variables.AuditServerDatabaseId)
					),
					"WHERE", ReportingDatabase.Tables.AuditStore.Guid, "=", Variables.Guid, 
				"END",
				"SET", Variables.Count, "=@@ROWCOUNT",
				"SELECT", Variables.Id, "=$IDENTITY",
				"FROM", typeof(ReportingDatabase.Tables.AuditStore),
				"WHERE", ReportingDatabase.Tables.AuditStore.Guid, "=", Variables.Guid
			);

			// Create command
			using (var command = CreateCommand(sql))
			{
				// Define parameters
				command.Parameters.AddRange
				(
					Parameters
					(
						new Input(guid, name, trustedAgentEnabled, trustedCollectorEnabled, auditServerDatabaseId)
					)
					.DefineReferenceTableColumn(Variables.Guid,
						Tables.AuditStore.Guid
					)
					.DefineReferenceTableColumn(Variables.Name,
						Tables.AuditStore.Name
					)
					.DefineReferenceTableColumn(Variables.TrustedAgentEnabled,
						Tables.AuditStore.TrustedAgentEnabled
					)
					.DefineReferenceTableColumn(Variables.TrustedCollectorEnabled,
						Tables.AuditStore.TrustedCollectorEnabled
					)
					.DefineReferenceTableColumn(Variables.AuditServerDatabaseId,
						Tables.AuditStore.AuditServerDatabaseId
					)
				);

				// Execute command
				Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(command);

				// Get the output values
				Common.SqlClr.SqlHelper.GetValue(command, Variables.Count, ref count);

				// Get the identity if target is inserted
				if (count > 0)
				{
					// Count is 1 on an update as well as on an insert; in both cases Id holds the
					// identity of the row with the guid.
					Common.SqlClr.SqlHelper.GetValue(command, Variables.Id, ref id);

				}
			}
		}

		/// <summary>
		/// Declares input parameters.
		/// </summary>
		public struct Input
		{
			/// <summary>
			/// Declares @Guid input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(0)]
			public System.Guid Guid;
			/// <summary>
			/// Declares @Name input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(1)]
			public System.String Name;
			/// <summary>
			/// Declares @TrustedAgentEnabled input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(2)]
			public System.Boolean TrustedAgentEnabled;
			/// <summary>
			/// Declares @TrustedCollectorEnabled input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(3)]
			public System.Boolean TrustedCollectorEnabled;
			/// <summary>
			/// Declares @AuditServerDatabaseId input parameter.
			/// </summary>
			[Common.SqlClr.InputMapping(4)]
			public System.Int32 AuditServerDatabaseId;

			/// <summary>
			/// The argument order must match InputMapping indexes 0 to 4. Output Id and Count
			/// follow at 5 and 6, in the same order as the Variables enum, which lists Id before
			/// Count.
			/// </summary>
			public Input(
				// Attribute initializers
				System.Guid guid,
				System.String name,
				System.Boolean trustedAgentEnabled,
				System.Boolean trustedCollectorEnabled,
				System.Int32 auditServerDatabaseId
			)
			{
				// Attribute assignments.
				Guid = guid;
				Name = name;
				TrustedAgentEnabled = trustedAgentEnabled;
				TrustedCollectorEnabled = trustedCollectorEnabled;
				AuditServerDatabaseId = auditServerDatabaseId;
			}
		}

		/// <summary>
		/// Declares output parameters.
		/// </summary>
		public struct Output
		{
			/// <summary>
			/// Declares @Id output parameter.
			/// </summary>
			[Common.SqlClr.OutputMapping(5, System.Data.SqlDbType.Int)]
			public System.Int32 Id;
			/// <summary>
			/// Declares @Count output parameter.
			/// </summary>
			[Common.SqlClr.OutputMapping(6, System.Data.SqlDbType.Int)]
			public System.Int32 Count;
		}

		/// <summary>
		/// Declares column references.
		/// </summary>
		public enum Variables
		{
			/// <summary>
			/// Declares @Guid column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			Guid,
			/// <summary>
			/// Declares @Name column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			Name,
			/// <summary>
			/// Declares @TrustedAgentEnabled column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			TrustedAgentEnabled,
			/// <summary>
			/// Declares @TrustedCollectorEnabled column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			TrustedCollectorEnabled,
			/// <summary>
			/// Declares @AuditServerDatabaseId column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Input)]
			AuditServerDatabaseId,
			/// <summary>
			/// Declares @Id column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Output)]
			Id,
			/// <summary>
			/// Declares @Count column reference.
			/// </summary>
			[Common.SqlClr.Variable(Common.SqlClr.Direction.Output)]
			Count,
		}
	}
}
