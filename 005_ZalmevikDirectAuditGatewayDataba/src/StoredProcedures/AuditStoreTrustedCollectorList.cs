using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure returns the list of collectors, that are allowed to query the audit store.
    /// </summary>
    /// <category>Stored Procedures</category>
    public class AuditStoreTrustedCollectorList : GatewayStoredProcedure
        <AuditStoreTrustedCollectorList, AuditStoreTrustedCollectorList.Input, AuditStoreTrustedCollectorList.Output, AuditStoreTrustedCollectorList.Variables>
    {
        [global::Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId)
        {
            CheckVersion(clientVersion);

            //
            // Gets the list of collectors that are allowed to access the Auditstore.
            //

            string sql = Build(
                "SELECT", Tables.AuditStoreTrustedCollector.Id,
                "FROM", typeof(Tables.AuditStoreTrustedCollector),
                "WHERE", Tables.AuditStoreTrustedCollector.AuditStoreId, "=", Variables.AuditStoreId
                );

            // The command text takes the audit store id only as a parameter, which the Input
            // struct supplies.
            using (SqlCommand cmd = CreateCommand(sql))
            {
                cmd.Parameters.AddRange(Parameters(new Input(auditStoreId)));

                // The rows go straight to the calling client. An audit store with no trusted
                // collectors yields an empty result set rather than an error.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        /// <summary>
        /// Local variables of AuditStoreTrustedCollectorList.
        /// </summary>

        public enum Variables
        {
            /// <summary>
            /// InputMapping refers to this member by its int value, so adding members before it
            /// shifts the mapping.
            /// </summary>
            [Common.SqlClr.Variable(Direction.Input)]
            AuditStoreId,
        }

        /// <summary>
        /// Describes the stored procedure input parameters.
        /// </summary>

        public struct Input
        {
            /// <summary>
            /// Creates Input.
            /// </summary>

            public Input(int auditStoreId)
            {
                AuditStoreId = auditStoreId;
            }

            [Common.SqlClr.InputMapping((int)Variables.AuditStoreId)]
            public int AuditStoreId;
        }

        /// <summary>
        /// Describes the stored procedure output parameters.
        /// </summary>

        public struct Output
        {
            /// <summary>
            /// Output maps the single selected column, so the SELECT list and this struct must
            /// change together.
            /// </summary>
            [Common.SqlClr.ColumnMapping(typeof(Tables.AuditStoreTrustedCollector), (int)Tables.AuditStoreTrustedCollector.Id)]
            public string Id;
        }
    }
}
