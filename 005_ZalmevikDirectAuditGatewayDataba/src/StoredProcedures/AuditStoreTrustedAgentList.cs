/*
 * Returns the trusted agent ids registered for one audit store as a result set sent straight to
 * the caller through the SQL CLR pipe. After the version check, a SELECT filtered by store id runs
 * with the Input struct bound as its only parameter. Nothing is returned through out parameters.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreTrustedAgentList : GatewayStoredProcedure<AuditStoreTrustedAgentList, AuditStoreTrustedAgentList.Input, AuditStoreTrustedAgentList.Output, AuditStoreTrustedAgentList.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId)
        {
            CheckVersion(clientVersion);
            // A store with no registered agents yields an empty result set rather than an error.
            string sql = Build(
                "SELECT", AuditStoreTrustedAgent.Id,
                "FROM", typeof(AuditStoreTrustedAgent),
                "WHERE", AuditStoreTrustedAgent.AuditStoreId, "=", Variables.AuditStoreId
            );

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId)));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        public struct Input
        {
            [InputMapping(0)] public int AuditStoreId;

            public Input(int auditStoreId)
            {
                AuditStoreId = auditStoreId;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(AuditStoreTrustedAgent), 1)] public string Id;
        }

        public enum Variables
        {
            /// <summary>
            /// The single input variable that the WHERE clause compares the store id column
            /// against.
            /// </summary>
            [Variable(Direction.Input)] AuditStoreId,
        }
    }
}
