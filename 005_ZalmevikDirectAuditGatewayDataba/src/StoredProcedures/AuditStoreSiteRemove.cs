/*
 * Deletes one named site from one audit store and reports how many rows were removed. Before any
 * SQL runs, the caller must pass the version check and the caller's right to manage that store's
 * sites is checked, with RaiseUnauthorizedException called when it is missing. The DELETE batch
 * copies @@ROWCOUNT into an output variable, which is read back into count. The installation
 * last-update mark is set only when a row was removed and the store has an active database.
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
    public class AuditStoreSiteRemove : GatewayStoredProcedure<AuditStoreSiteRemove, AuditStoreSiteRemove.Input, AuditStoreSiteRemove.Output, AuditStoreSiteRemove.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, string name, out int count)
        {
            CheckVersion(clientVersion);
            if (!CanManageAuditStoreSite(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreSiteRemove stored procedure.");
            }

            // Assigned up front because GetValue takes count by ref, and the out parameter needs a
            // value on every path.
            count = 0;

            // The SET must directly follow the DELETE, since @@ROWCOUNT reflects the statement
            // just before it. Both store id and name must match, so the same name under another
            // store is left untouched.
            string sql = Build(
                "DELETE FROM", typeof(AuditStoreSite),
                "WHERE", AuditStoreSite.AuditStoreId, "=", Variables.AuditStoreId, "AND", AuditStoreSite.Name, "=", Variables.Name,
                "SET", Variables.Count, "=@@ROWCOUNT"
            );

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, name)));

                SqlContext.Pipe.ExecuteAndSend(command);

                SqlHelper.GetValue(command, Variables.Count, ref count);
            }

            // A call that matched no row (count 0) leaves the last-update mark unchanged.
            if (count > 0 && HasActiveAuditStoreDatabase(auditStoreId))
            {
                SetInstallationLastUpdate();
            }
        }

        public struct Input
        {
            [InputMapping(0)] public int AuditStoreId;
            [InputMapping(1)] public string Name;

            public Input(int auditStoreId, string name)
            {
                AuditStoreId = auditStoreId;
                Name = name;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Position 2 follows the inputs at 0 and 1.
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)] public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] AuditStoreId,
            [Variable(Direction.Input)] Name,
            [Variable(Direction.Output)] Count,
        }
    }
}
