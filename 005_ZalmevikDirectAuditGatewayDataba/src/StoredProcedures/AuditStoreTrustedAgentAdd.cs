/*
 * Adds one trusted agent id to an audit store and reports how many rows were inserted. After the
 * version check, the caller needs either general audited-machine management permission or that
 * permission for the given store; otherwise RaiseUnauthorizedException is called. The INSERT
 * copies @@ROWCOUNT into an output variable that is read back into count. The installation
 * last-update mark is set only when a row went in and the store has an active database.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreTrustedAgentAdd : GatewayStoredProcedure<AuditStoreTrustedAgentAdd, AuditStoreTrustedAgentAdd.Input, AuditStoreTrustedAgentAdd.Output, AuditStoreTrustedAgentAdd.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, string id, out int count)
        {
            CheckVersion(clientVersion);
            // Either permission is enough; the check fails only when both are missing.
            if (!CanManageAuditedMachine && !CanManageAuditStoreAuditedMachine(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreTrustedAgentAdd stored procedure.");
            }

            // The SET directly follows the INSERT so @@ROWCOUNT holds that insert's count, 1 for a
            // single row.
            string sql = Build(
                    "INSERT INTO", typeof(AuditStoreTrustedAgent), "(", List(AuditStoreTrustedAgent.AuditStoreId, AuditStoreTrustedAgent.Id), ")", "VALUES", "(",
                    List(Variables.AuditStoreId, Variables.Id), ")", "SET", Variables.Count, "=@@ROWCOUNT"
                );

            using (SqlCommand command = CreateCommand(sql))
            {
                // The Id parameter is passed through DefineReferenceTableColumn together with the
                // table's Id column before the parameters are added.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(Parameters(new Input(auditStoreId, id)), Variables.Id, AuditStoreTrustedAgent.Id));

                SqlContext.Pipe.ExecuteAndSend(command);

                // Initialized because GetValue takes count by ref.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }

            if (count > 0 && HasActiveAuditStoreDatabase(auditStoreId))
            {
                SetInstallationLastUpdate();
            }
        }

        public struct Input
        {
            [InputMapping(0)] public int AuditStoreId;
            [InputMapping(1)] public string Id;

            public Input(int auditStoreId, string id)
            {
                AuditStoreId = auditStoreId;
                Id = id;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Position 2 follows the inputs mapped at 0 and 1.
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)] public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] AuditStoreId,
            [Variable(Direction.Input)] Id,
            [Variable(Direction.Output)] Count,
        }
    }
}
