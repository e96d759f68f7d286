/*
 * Replaces the whole site list of one audit store with the entries in a serialized buffer. After
 * the version and permission checks, the buffer is deserialized into SiteEntry objects. One T-SQL
 * batch is then assembled that, inside a transaction, deletes the store's existing rows, inserts
 * one row per entry and adds each insert's @@ROWCOUNT to an output counter. If any statement
 * fails, the catch block rolls back, resets the counter and calls RethrowError. The final count is
 * read back, and the installation last-update mark is set only when it is above 0 and the store
 * has an active database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreSiteSet : GatewayStoredProcedure<AuditStoreSiteSet, AuditStoreSiteSet.Input, AuditStoreSiteSet.Output, AuditStoreSiteSet.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, byte[] siteBuffer, out int count)
        {
            CheckVersion(clientVersion);
            if (!CanManageAuditStoreSite(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreSiteSet stored procedure.");
            }

            // DeserializeBuffer gets the SiteEntry type name along with the buffer. Its result is
            // cast to SiteEntry[], so a buffer that yields any other type fails the cast with
            // InvalidCastException.
            SiteEntry[] sites = (SiteEntry[])DeserializeBuffer(siteBuffer, new[] { "Zalmevik.DirectAudit.GatewayDatabase.SiteEntry" });

            StringBuilder sql = new StringBuilder();
                
            // The counter is zeroed inside the batch so the additions below start from a known
            // value, and an empty list leaves it at 0.
            sql.AppendLine(ToSql(
                "SET", Variables.Count, "= 0"
            ));
            sql.AppendLine("BEGIN TRANSACTION");
            sql.AppendLine("BEGIN TRY");

            // The delete runs inside the transaction, so a failing insert restores the previous
            // list instead of leaving the store with no sites.
            sql.AppendLine(ToSql(
               "DELETE FROM", typeof(AuditStoreSite),
               "WHERE", AuditStoreSite.AuditStoreId, "=", Variables.AuditStoreId
            ));

            // Each name gets its own parameter (@SiteName0, @SiteName1, ...), so names never enter
            // the SQL text. Three entries give three parameters and three INSERTs. Size -1 makes
            // them nvarchar(max), and null names are stored as empty strings.
            SqlParameter[] siteNameParameters = new SqlParameter[sites.Length];
            for (int i = 0; i < sites.Length; i++)
            {
                SiteEntry entry = sites[i];
                string siteNameParameter = "@SiteName" + i;
                siteNameParameters[i] = new SqlParameter(siteNameParameter, SqlDbType.NVarChar, -1) { Value = entry.Name ?? string.Empty };
                // The entry's Type is written into the SQL text through its ToString value rather
                // than as a parameter. Only inserts add to Count, so three successful inserts give
                // 3 whatever the delete removed.
                sql.AppendLine(ToSql(
                    "INSERT INTO", typeof(AuditStoreSite), "(", List(AuditStoreSite.AuditStoreId, AuditStoreSite.Name, AuditStoreSite.Type), ") VALUES (",
                    List(Variables.AuditStoreId, siteNameParameter, entry.Type.ToString()), ")",
                    "SET", Variables.Count, "=", Variables.Count, "+@@ROWCOUNT"
               ));
            }

            // COMMIT sits inside TRY, so it is reached only when every statement before it
            // succeeded.
            sql.AppendLine("COMMIT TRANSACTION");

            sql.AppendLine("END TRY");
            sql.AppendLine("BEGIN CATCH");
            sql.AppendLine("ROLLBACK TRANSACTION");
            // Zeroed so the counter does not report inserts that the rollback undid.
            sql.AppendLine(ToSql(
                "SET", Variables.Count, "= 0"
            ));

            /* Re-throw exception to the client*/
            sql.AppendLine("EXEC RethrowError");
            sql.AppendLine("END CATCH");

            using (SqlCommand command = CreateCommand(sql.ToString()))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, siteBuffer)));
                // These are appended after the mapped inputs, and their names must match the
                // @SiteName placeholders built above.
                command.Parameters.AddRange(siteNameParameters);

                SqlContext.Pipe.ExecuteAndSend(command);

                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }

            // Count covers inserts only, so an empty site list that just deletes rows leaves it at
            // 0 and does not set the last-update mark.
            if (count > 0 && HasActiveAuditStoreDatabase(auditStoreId))
            {
                SetInstallationLastUpdate();
            }
        }

        public struct Input
        {
            [InputMapping(0)] public int AuditStoreId;
            [InputMapping(1)] public byte[] SiteBuffer;

            public Input(int auditStoreId, byte[] siteBuffer)
            {
                AuditStoreId = auditStoreId;
                SiteBuffer = siteBuffer;
            }
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.Int)] public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] AuditStoreId,
            [Variable(Direction.Input)] SiteBuffer,
            [Variable(Direction.Output)] Count,
        }
    }
}
