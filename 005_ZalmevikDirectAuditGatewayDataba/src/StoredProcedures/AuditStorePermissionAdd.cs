/*
 * Adds one permission row for an audit store and reports how many rows the insert wrote. The
 * stored procedure checks the client version first, then the caller's right to change that store's
 * permissions. It then builds INSERT text from AuditStorePermission columns and Variables members,
 * binds the values through an Input struct and runs the command on the SQL CLR pipe. The Count
 * variable is set in SQL from @@ROWCOUNT and read back into the out parameter.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStorePermissionAdd : GatewayStoredProcedure<AuditStorePermissionAdd, AuditStorePermissionAdd.Input,
        AuditStorePermissionAdd.Output, AuditStorePermissionAdd.Variables>
    {
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Int32 auditStoreId, Byte[] trusteeSid, Int32 trusteeType,
                                            Int32 accessRight,
                                            out Int32 count)
        {
            // Both checks run before any SQL is built, so a refused caller never reaches the
            // INSERT.
            CheckVersion(clientVersion);
            // count starts at 0 so the out parameter has a value on every path; a successful
            // single-row insert makes it 1.
            count = 0;
            if (!CanChangeAuditStorePermission(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStorePermissionAdd stored procedure.");
            }
            // The column list and the Variables list must stay in the same order, because VALUES
            // pairs them by position.
            string sql = Build("INSERT INTO", typeof(AuditStorePermission), "(",
                List(AuditStorePermission.AuditStoreId, AuditStorePermission.TrusteeSid, AuditStorePermission.TrusteeType,
                     AuditStorePermission.AccessRight),
                ") VALUES (",
                List(Variables.AuditStoreId, Variables.TrusteeSid, Variables.TrusteeType, Variables.AccessRight), ")",
                "SET", Variables.Count, "=@@ROWCOUNT");
            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, trusteeSid, trusteeType, accessRight)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // This reads the variable set by "=@@ROWCOUNT", which reflects the INSERT because
                // that is the statement just before the SET.
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        /// <summary>
        /// The fields follow InputMapping indices 0 to 3, the same order as the INSERT values.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public Int32 AuditStoreId;
            [InputMapping(1)]
            public Byte[] TrusteeSid;
            [InputMapping(2)]
            public Int32 TrusteeType;
            [InputMapping(3)]
            public Int32 AccessRight;

            public Input(Int32 auditStoreId, Byte[] trusteeSid, Int32 trusteeType, Int32 accessRight)
            {
                AuditStoreId = auditStoreId;
                TrusteeSid = trusteeSid;
                TrusteeType = trusteeType;
                AccessRight = accessRight;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Index 4 continues the numbering after the four inputs.
            /// </summary>
            [OutputMapping(4, SqlDbType.Int)]
            public Int32 Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,
            [Variable(Direction.Input)]
            TrusteeSid,
            [Variable(Direction.Input)]
            TrusteeType,
            [Variable(Direction.Input)]
            AccessRight,
            [Variable(Direction.Output)]
            Count,
        }
    }
}
