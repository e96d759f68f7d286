using System;
using System.Text;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Sets the list of agents, that are allowed to query the audit store.
    /// </summary>
    /// <category>Stored Procedures</category>
    public class AuditStoreTrustedAgentSet : GatewayStoredProcedure
        <AuditStoreTrustedAgentSet, AuditStoreTrustedAgentSet.Input, AuditStoreTrustedAgentSet.Output, AuditStoreTrustedAgentSet.Variables>
    {
        [global::Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, byte[] agentBuffer, out int count)
        {
            CheckVersion(clientVersion);

            //
            // Check access for this operation. AuditStoreTrustedAgentSet should be 
            // accessible to the audited machine only and cannot be granted to others
            //

            if (!CanManageAuditedMachine && !CanManageAuditStoreAuditedMachine(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreTrustedAgentSet stored procedure.");
            }

            // Deserialize the agent list

            count = 0;

            // The cast requires the buffer to deserialize to a TrustedComputerEntry array.
            // Anything else throws before any SQL is built or run.
            TrustedComputerEntry[] entries =
                (TrustedComputerEntry[])DeserializeBuffer(agentBuffer, new string[] { "Zalmevik.DirectAudit.GatewayDatabase.TrustedComputerEntry" });

            // Uses string builder because it's more efficient than "+=" for strings because 
            // it avoids memory copying by using blocks.

            StringBuilder sql = new StringBuilder();

            // Count is reset at the start of the batch so it reports only the rows inserted by
            // this call.
            sql.AppendLine(ToSql("SET", Variables.Count, "= 0"));

            // The delete and every insert run in one transaction, so the list is replaced as a
            // whole. An empty entry array leaves the store with no trusted agents and Count 0.
            sql.AppendLine("BEGIN TRANSACTION");
            sql.AppendLine("BEGIN TRY");

            // First delete all records of AuditStoreId from AuditStoreTrustedAgent table

            sql.AppendLine(ToSql("DELETE FROM", typeof(Tables.AuditStoreTrustedAgent), "WHERE", Tables.AuditStoreTrustedAgent.AuditStoreId, "=", Variables.AuditStoreId));

            // For each of them, update the count of inserted records through "SET"

            foreach (TrustedComputerEntry entry in entries)
            {
                // Second, insert the records in AuditStoreTrustedAgent table using the parameter AuditStoreId and Id.

                sql.AppendLine(ToSql(
                    "INSERT INTO", typeof(Tables.AuditStoreTrustedAgent),
                    "(", List(Tables.AuditStoreTrustedAgent.AuditStoreId, Tables.AuditStoreTrustedAgent.Id), ") VALUES (", List(Variables.AuditStoreId, string.Format("'{0}'", string.Format("{0}", entry.Id).Replace("'", "''"))), ")",
                    "SET", Variables.Count, "=", Variables.Count, "+@@ROWCOUNT"
                ));
            }

            // This is reached only if every insert succeeded. With three entries, each INSERT adds
            // an @@ROWCOUNT of 1, giving Count 3.
            sql.AppendLine("COMMIT TRANSACTION");
            sql.AppendLine("END TRY");
            sql.AppendLine("BEGIN CATCH");
            // Any failure also undoes the delete, which restores the previous list. Count goes
            // back to 0 and the error is raised again to the caller.
            sql.AppendLine("ROLLBACK TRANSACTION");
            sql.AppendLine(ToSql("SET", Variables.Count, "= 0"));
            sql.AppendLine("EXEC RethrowError");
            sql.AppendLine("END CATCH");

            string insertSql = sql.ToString();

            using (SqlCommand cmd = CreateCommand(insertSql))
            {
                cmd.Parameters.AddRange(Parameters(new Input(auditStoreId, agentBuffer)));

                SqlContext.Pipe.ExecuteAndSend(cmd);

                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }

            // Unlike the add and remove procedures, this does not test count. The delete alone can
            // change the list even when nothing is inserted.
            if (HasActiveAuditStoreDatabase(auditStoreId))
            {
                SetInstallationLastUpdate();
            }
        }

        /// <summary>
        /// Local variables of AuditStoreTrustedAgentSet.
        /// </summary>

        public enum Variables
        {
            /// <summary>
            /// The mapping attributes use these members' int values, so their order must stay in
            /// step with Input and Output.
            /// </summary>
            [Common.SqlClr.Variable(Direction.Input)]
            AuditStoreId,
            [Common.SqlClr.Variable(Direction.Input)]
            AgentBuffer,
            [Common.SqlClr.Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// Describes the stored procedure input parameters.
        /// </summary>

        public struct Input
        {
            /// <summary>
            /// Creates Input.
            /// </summary>

            public Input(int auditStoreId, byte[] agentBuffer)
            {
                AuditStoreId = auditStoreId;
                AgentBuffer = agentBuffer;
            }

            [Common.SqlClr.InputMapping((int)Variables.AuditStoreId)]
            public int AuditStoreId;
            [Common.SqlClr.InputMapping((int)Variables.AgentBuffer)]
            public byte[] AgentBuffer;
        }

        /// <summary>
        /// Describes the stored procedure output parameters.
        /// </summary>

        public struct Output
        {
            [Common.SqlClr.OutputMapping((int)Variables.Count, System.Data.SqlDbType.Int)]
            public int Count;
        }
    }
}
