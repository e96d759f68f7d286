/*
 * Turns the TrustedCollectorEnabled flag of one audit store on or off and reports the affected row
 * count. Once the version and collector permission checks pass, one UPDATE batch runs through the
 * context pipe and stores @@ROWCOUNT in Count. SetInstallationLastUpdate follows only when a row
 * changed and the store has an active database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System.Security.Principal;
using System.Data.SqlClient;
using System.Data;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreTrustedCollectorEnabledSet : GatewayStoredProcedure<AuditStoreTrustedCollectorEnabledSet,
        AuditStoreTrustedCollectorEnabledSet.Input, AuditStoreTrustedCollectorEnabledSet.Output, AuditStoreTrustedCollectorEnabledSet.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.AuditStoreId)]
            public int AuditStoreId;
            [InputMapping((int)Variables.Enabled)]
            public bool Enabled;

            public Input(int auditStoreId, bool enabled)
            {
                AuditStoreId = auditStoreId;
                Enabled = enabled;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,
            [Variable(Direction.Input)]
            Enabled,
            [Variable(Direction.Output)]
            Count
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, bool enabled, out int count)
        {
            CheckVersion(clientVersion);

            // The global CanManageCollector right or the per-store CanManageAuditStoreCollector
            // right is enough; lacking both leads to RaiseUnauthorizedException.
            if (!CanManageCollector && !CanManageAuditStoreCollector(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreTrustedCollectorEnabledSet stored procedure.");
            }

            // Needs a value before it is passed by ref to GetValue.
            count = 0;

            // For an existing id Count ends at 1, and for an unknown id at 0; setting the flag to
            // the value it already holds still counts the row as affected.
            string sql = Build(
                "UPDATE", typeof(AuditStore),
                "SET", AuditStore.TrustedCollectorEnabled, "=", Variables.Enabled,
                "WHERE", AuditStore.Id, "=", Variables.AuditStoreId,
                "SET", Variables.Count, "=@@ROWCOUNT"
                );

            using (SqlCommand cmd = CreateCommand(sql))
            {
                cmd.Parameters.AddRange(Parameters(new Input(auditStoreId, enabled)));
                SqlContext.Pipe.ExecuteAndSend(cmd);
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }

            // The active-database lookup runs only after a successful update, so a miss on the id
            // skips both it and the installation update.
            if (count > 0)
            {
                if (HasActiveAuditStoreDatabase(auditStoreId))
                {
                    SetInstallationLastUpdate();
                }
            }
        }
    }
}
