/*
 * Deletes the permission row of one trustee on one audit store and reports how many rows were
 * removed. After the version and permission checks, the DELETE text is built with the store id and
 * the trustee SID as its two match conditions. The values are bound through Input and the command
 * runs on the pipe. The Count variable, taken from @@ROWCOUNT, is then read back.
 */
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;

    public class AuditStorePermissionRemove : GatewayStoredProcedure<AuditStorePermissionRemove, AuditStorePermissionRemove.Input,
        AuditStorePermissionRemove.Output, AuditStorePermissionRemove.Variables>
    {
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Int32 auditStoreId, Byte[] trusteeSid, out Int32 count)
        {
            CheckVersion(clientVersion);
            if (!CanChangeAuditStorePermission(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStorePermissionRemove stored procedure.");
            }
            // Both conditions must match, so only that trustee's row for that store is deleted. A
            // trustee with no row there gives a count of 0, not an error.
            string sql = Build("DELETE FROM", typeof(AuditStorePermission), "WHERE",
                AuditStorePermission.AuditStoreId, "=", Variables.AuditStoreId, "AND",
                AuditStorePermission.TrusteeSid, "=", Variables.TrusteeSid,
                "SET", Variables.Count, "=@@ROWCOUNT");
            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, trusteeSid)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // count must be definitely assigned here because GetValue takes it by ref.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Int32 AuditStoreId;
            [InputMapping(1)]
            public Byte[] TrusteeSid;

            public Input(Int32 auditStoreId, Byte[] trusteeSid)
            {
                AuditStoreId = auditStoreId;
                TrusteeSid = trusteeSid;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Index 2 follows the two inputs.
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)]
            public Int32 Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,
            [Variable(Direction.Input)]
            TrusteeSid,
            [Variable(Direction.Output)]
            Count,
        }
    }
}
