/*
 * Replaces the whole permission list of one audit store with the entries in a serialized ACE
 * buffer and reports how many rows were inserted. After the checks, the buffer is deserialized
 * into AceEntry values and the SIDs now stored for the store are read. The SIDs being dropped are
 * worked out before anything changes. Then one transactional batch deletes every row of the store
 * and inserts one row per entry, and the dropped SIDs are passed to RemoveUserAccounts afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Text;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStorePermissionSet : GatewayStoredProcedure<AuditStorePermissionSet, AuditStorePermissionSet.Input,
        AuditStorePermissionSet.Output, AuditStorePermissionSet.Variables>
    {
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Int32 auditStoreId, Byte[] aceBuffer, out Int32 count)
        {
            CheckVersion(clientVersion);
            if (!CanChangeAuditStorePermission(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStorePermissionSet stored procedure.");
            }
            count = 0;
            var aces = (AceEntry[])DeserializeBuffer(aceBuffer, typeof(AceEntry).ToString());
            // Records existing Trustee Sids
            // Record existing AuditStorePermission in Stored Procedure
            var existingTrusteeSids = new List<Byte[]>();
            // This reads the rows as they are before the rewrite; after the DELETE the old SIDs
            // could no longer be found.
            Permission.GetExistingTrusteeSids(AuditStorePermissionList.Execute("context connection=true",
                new AuditStorePermissionList.Input(auditStoreId)), o => existingTrusteeSids.Add(o.TrusteeSid));
            // Get a list of trustee sid which has been removed from AuditStorePermission
            IList<Byte[]> removedTrusteeSids = Permission.GetRemovedTrusteeSids(aces, existingTrusteeSids);
            UserAccountsAdd.Process(aces);
            var sql = new StringBuilder();
            // Count starts at 0 and each INSERT adds its @@ROWCOUNT, while the DELETE is not
            // counted. With three entries the count is 3. An empty buffer runs only the DELETE,
            // leaving the store with no rows and a count of 0.
            sql.AppendLine(ToSql("SET", Variables.Count, "= 0"));
            sql.AppendLine("BEGIN TRANSACTION");
            sql.AppendLine("BEGIN TRY");
            sql.AppendLine(ToSql("DELETE FROM", typeof(AuditStorePermission), "WHERE",
                AuditStorePermission.AuditStoreId, "=", Variables.AuditStoreId));
            foreach (AceEntry ace in aces)
            {
                sql.AppendLine(ToSql("INSERT INTO", typeof(AuditStorePermission), "(",
                    List(AuditStorePermission.AuditStoreId, AuditStorePermission.TrusteeSid, AuditStorePermission.TrusteeType,
                         AuditStorePermission.AccessRight),
                    ") VALUES (",
                    List(Variables.AuditStoreId, ace.TrusteeSid, ace.TrusteeType.ToString(), ace.AccessRight.ToString()),
                    ")",
                    "SET", Variables.Count, "=", Variables.Count, "+@@ROWCOUNT"));
            }
            sql.AppendLine("COMMIT TRANSACTION");
            sql.AppendLine("END TRY");
            // On any error the transaction is rolled back, so the old rows stay and Count returns
            // to 0. The error is then raised again through RethrowError.
            sql.AppendLine("BEGIN CATCH");
            sql.AppendLine("ROLLBACK TRANSACTION");
            sql.AppendLine(ToSql("SET", Variables.Count, "= 0"));
            sql.AppendLine("EXEC RethrowError");
            sql.AppendLine("END CATCH");
            string sqlCommand = sql.ToString();
            using (var command = CreateCommand(sqlCommand))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, aceBuffer)));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
            // This runs only after the batch has finished, once the new list is stored.
            Permission.RemoveUserAccounts(removedTrusteeSids);
        }

        public struct Input
        {
            [InputMapping(0)]
            public Int32 AuditStoreId;
            [InputMapping(1)]
            public Byte[] AceBuffer;

            public Input(Int32 auditStoreId, Byte[] aceBuffer)
            {
                AuditStoreId = auditStoreId;
                AceBuffer = aceBuffer;
            }
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.Int)]
            public Int32 Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,
            [Variable(Direction.Input)]
            AceBuffer,
            [Variable(Direction.Output)]
            Count,
        }
    }
}
