/*
 * Returns the permission entries stored for one audit store, giving the trustee SID, trustee type
 * and access right from each matching AuditStorePermission row. After the version check, Build
 * assembles a SELECT over the permission table filtered by audit store id. Parameters are then
 * created from the Input struct, and the query's rows go straight to the client through the SQL
 * CLR pipe.
 */
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStorePermissionList
        : GatewayStoredProcedure
            <
                AuditStorePermissionList,
                AuditStorePermissionList.Input,
                AuditStorePermissionList.Output,
                AuditStorePermissionList.Variables
            >
    {
        public struct Input
        {
            [InputMapping(0)]
            public int AuditStoreId;

            public Input(int auditStoreId)
            {
                this.AuditStoreId = auditStoreId;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Output uses column indices 1 to 3 of AuditStorePermission, and the AuditStoreId
            /// column used in the WHERE clause is not returned.
            /// </summary>
            [ColumnMapping(typeof(AuditStorePermission), 1)]
            public byte[] TrusteeSid;

            [ColumnMapping(typeof(AuditStorePermission), 2)]
            public int TrusteeType;

            [ColumnMapping(typeof(AuditStorePermission), 3)]
            public int AccessRight;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,
        }

        [Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId)
        {
            CheckVersion(clientVersion);
            string cmdText = Build(
                "SELECT",
                List(AuditStorePermission.TrusteeSid, AuditStorePermission.TrusteeType, AuditStorePermission.AccessRight),
                "FROM", typeof(AuditStorePermission),
                "WHERE", AuditStorePermission.AuditStoreId, "=", Variables.AuditStoreId);
            using (SqlCommand cmd = CreateCommand(cmdText))
            {
                // Parameters built from Input supply the value for the Variables.AuditStoreId
                // placeholder in the command text, so the enum entry and the InputMapping field
                // have to stay paired.
                cmd.Parameters.AddRange(Parameters(new Input(auditStoreId)));
                // ExecuteAndSend runs the command and sends its rows directly to the calling
                // client.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }
    }
}
