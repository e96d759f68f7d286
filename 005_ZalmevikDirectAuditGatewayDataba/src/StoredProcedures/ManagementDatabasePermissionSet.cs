/*
 * Replaces the whole management database permission table with the ACE list sent in a serialized
 * buffer, inside one transaction. After the version and permission checks it reads the trustee
 * SIDs now stored, using ManagementDatabasePermissionList on the context connection, and works out
 * which of them the new list drops. It then adds user accounts for the incoming entries and runs a
 * batch that deletes every row and inserts one row per entry, counting inserted rows in Count. On
 * error the batch rolls back, resets Count to 0 and rethrows. The dropped trustees' accounts are
 * removed only after the batch call returns.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class ManagementDatabasePermissionSet : GatewayStoredProcedure<ManagementDatabasePermissionSet, ManagementDatabasePermissionSet.Input, ManagementDatabasePermissionSet.Output, ManagementDatabasePermissionSet.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            AceBuffer,

            [Variable(Direction.Output)]
            Count
        }

        public struct Input
        {
            [InputMapping(0)]
            public byte[] AceBuffer;

            public Input(byte[] aceBuffer)
            {
                AceBuffer = aceBuffer;
            }
        }

        public struct Output
        {
            [OutputMapping(1, System.Data.SqlDbType.Int)]
            public Int32 Count;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, byte[] aceBuffer, out int count)
        {
            CheckVersion(clientVersion);

            if (!CanChangeManagementDatabasePermission())
            {
                RaiseUnauthorizedException("You have no permission to execute "+typeof(ManagementDatabasePermissionSet).Name+" stored procedure.");
            }

            // The out parameter gets a value before any work so it is assigned on every path. It
            // is overwritten from the Count variable after the batch.
            count = 0;

            // DeserializeBuffer returns an object, so a buffer that holds anything other than an
            // AceEntry array fails this cast.
            AceEntry[] entries = (AceEntry[])DeserializeBuffer(aceBuffer, "Zalmevik.DirectAudit.GatewayDatabase.AceEntry");
            List<byte[]> dbTrusteeSids = new List<byte[]>();
            // The current SIDs must be read before the batch runs, because its DELETE wipes the
            // rows they come from.
            Permission.GetExistingTrusteeSids(ManagementDatabasePermissionList.Execute("context connection=true", new ManagementDatabasePermissionList.Input()), delegate(ManagementDatabasePermissionList.Output o){
                dbTrusteeSids.Add(o.TrusteeSid);
            });

            // These are the trustees stored now but absent from the new entries. They are kept
            // until the new list is saved.
            IList<byte[]> removedTrusteeSids = Permission.GetRemovedTrusteeSids(entries, dbTrusteeSids);

            // Accounts for the incoming entries are added before the table is rewritten, not
            // inside the SQL transaction.
            UserAccountsAdd.Process(entries);
            
            StringBuilder sb = new StringBuilder();
            
            sb.AppendLine(ToSql("SET", Variables.Count, "= 0"));

            // The transaction opens outside the TRY block, and COMMIT sits at the end of TRY, so
            // any failing statement jumps to CATCH with the transaction still open.
            sb.AppendLine("BEGIN TRANSACTION");
            sb.AppendLine("BEGIN TRY");

            //delete all entries
            sb.AppendLine(ToSql("DELETE FROM", typeof(ManagementDatabasePermission)));

            //add all entries
            foreach (AceEntry i in entries)
            {
                // Each insert adds its @@ROWCOUNT to Count. Three entries that insert one row each
                // end with Count = 3, and an empty entry list leaves the table empty with Count =
                // 0.
                sb.AppendLine(ToSql("INSERT INTO", typeof(ManagementDatabasePermission), "(", List(ManagementDatabasePermission.TrusteeSid, ManagementDatabasePermission.TrusteeType, ManagementDatabasePermission.AccessRight), ") VALUES (", List(i.TrusteeSid, i.TrusteeType.ToString(), i.AccessRight.ToString()), ")", "SET", Variables.Count, "=", Variables.Count, "+@@ROWCOUNT"));
            }

            sb.AppendLine("COMMIT TRANSACTION");
            sb.AppendLine("END TRY");
            sb.AppendLine("BEGIN CATCH");
            sb.AppendLine("ROLLBACK TRANSACTION");
            
            // After a rollback no row remains, so Count is reset to match.
            sb.AppendLine(ToSql("SET", Variables.Count, "= 0"));
            
            sb.AppendLine("EXEC RethrowError");
            sb.AppendLine("END CATCH");

            string commandText = sb.ToString();
            using (SqlCommand command = CreateCommand(commandText))
            {
                // The raw buffer is bound as the AceBuffer input variable alongside the generated
                // batch.
                command.Parameters.AddRange(Parameters(new Input(aceBuffer)));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue<int>(command, Variables.Count, ref count);
            }

            // This runs after the new permission list is stored, so accounts are dropped only for
            // trustees the new list no longer holds.
            Permission.RemoveUserAccounts(removedTrusteeSids);
        }
    }
}
