using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure removes an agent from the list of agents, that are allowed to query the audit store.
    /// </summary>
    /// <category>Stored Procedures</category>
    public class AuditStoreTrustedAgentRemove : GatewayStoredProcedure
        <AuditStoreTrustedAgentRemove, AuditStoreTrustedAgentRemove.Input, AuditStoreTrustedAgentRemove.Output, AuditStoreTrustedAgentRemove.Variables>
    {
        [global::Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, string id, out int count)
        {
            // The client version is checked before the permission check, so a mismatched client is
            // rejected whatever rights it holds.
            CheckVersion(clientVersion);

            //
            // Check access for this operation. AuditStoreTrustedAgentRemove should be 
            // accessible to the audited machine only and cannot be granted to others
            //

            if (!CanManageAuditedMachine && !CanManageAuditStoreAuditedMachine(auditStoreId))
            {
                // Either the global audited machine right or the right scoped to this audit store
                // is enough. Only a caller with neither reaches this point.
                RaiseUnauthorizedException("You have no permission to execute AuditStoreTrustedAgentRemove stored procedure.");
            }

            //
            // Remove the matching record from the audit store trusted agent table
            //

            string sql = Build(
                "DELETE FROM", typeof(Tables.AuditStoreTrustedAgent), "WHERE", Tables.AuditStoreTrustedAgent.AuditStoreId, "=", Variables.AuditStoreId,
                "AND", Tables.AuditStoreTrustedAgent.Id, "=", Variables.Id,
                "SET", Variables.Count, "=@@ROWCOUNT"
                );

            using (SqlCommand cmd = CreateCommand(sql))
            {
                cmd.Parameters.AddRange(Parameters(new Input(auditStoreId, id)));

                SqlContext.Pipe.ExecuteAndSend(cmd);

                // count must be assigned before it is passed by ref. The 0 stands when no row
                // matched the store and Id.
                count = 0;
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }

            // The installation timestamp is touched only when a row was actually deleted and the
            // store has an active database. Removing an unknown agent therefore changes nothing.
            if (count > 0 && HasActiveAuditStoreDatabase(auditStoreId))
            {
                SetInstallationLastUpdate();
            }
        }

        /// <summary>
        /// Local variables of AuditStoreTrustedAgentRemove.
        /// </summary>

        public enum Variables
        {
            /// <summary>
            /// The mapping attributes refer to these members by their int value, so reordering them
            /// changes which input or output each one binds to.
            /// </summary>
            [Common.SqlClr.Variable(Direction.Input)]
            AuditStoreId,
            [Common.SqlClr.Variable(Direction.Input)]
            Id,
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

            public Input(int auditStoreId, string id)
            {
                AuditStoreId = auditStoreId;
                Id = id;
            }

            [Common.SqlClr.InputMapping((int)Variables.AuditStoreId)]
            public int AuditStoreId;
            [Common.SqlClr.InputMapping((int)Variables.Id)]
            public string Id;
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
