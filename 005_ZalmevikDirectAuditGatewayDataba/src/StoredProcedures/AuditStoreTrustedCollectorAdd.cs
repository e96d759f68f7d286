using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Adds a collector to the list, that is allowed to query the audit store.
    /// </summary>
    /// <category>Stored Procedures</category>
    public class AuditStoreTrustedCollectorAdd : GatewayStoredProcedure
        <AuditStoreTrustedCollectorAdd, AuditStoreTrustedCollectorAdd.Input, AuditStoreTrustedCollectorAdd.Output, AuditStoreTrustedCollectorAdd.Variables>
    {
        [global::Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, string id, out int count)
        {
            // The version is checked first, so an incompatible client fails before the permission
            // test or the insert.
            CheckVersion(clientVersion);

            //
            // Check access for this operation. AuditStoreTrustedCollectorAdd is accessible 
            // to Gateway and/or AuditStore only and cannot be granted to others
            //

            if (!CanManageCollector && !CanManageAuditStoreCollector(auditStoreId))
            {
                // Either the global collector right or the right scoped to this audit store is
                // sufficient.
                RaiseUnauthorizedException("You have no permission to execute AuditStoreTrustedCollectorAdd stored procedure.");
            }

            //
            // Insert the sepecific collector in AuditStoreTrustedCollector table based on the parameter 
            // AuditStoreId and Id
            //

            string sql = Build(
                "INSERT INTO", typeof(Tables.AuditStoreTrustedCollector),
                "(", List(Tables.AuditStoreTrustedCollector.AuditStoreId, Tables.AuditStoreTrustedCollector.Id), ")",
                "VALUES", "(", List(Variables.AuditStoreId, Variables.Id), ")",
                "SET", Variables.Count, "=@@ROWCOUNT"
                );

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // The Id parameter is defined against the AuditStoreTrustedCollector.Id column.
                // The remove procedure passes the plain parameter list instead.
                cmd.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(Parameters(new Input(auditStoreId, id)), Variables.Id, Tables.AuditStoreTrustedCollector.Id));

                SqlContext.Pipe.ExecuteAndSend(cmd);

                count = 0;
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }

            // count is 1 after a successful insert. The installation timestamp is touched only
            // then, and only if the store has an active database.
            if (count > 0 && HasActiveAuditStoreDatabase(auditStoreId))
            {
                SetInstallationLastUpdate();
            }
        }

        /// <summary>
        /// Local variables of AuditStoreTrustedCollectorAdd.
        /// </summary>

        public enum Variables
        {
            /// <summary>
            /// Input and Output bind to these members by their int value, so reordering them
            /// changes the mapping.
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
