/*
 * Replaces the set of trusted collectors recorded for one audit store with the entries in a
 * serialized buffer. After the version and permission checks, the buffer is deserialized into
 * TrustedComputerEntry items. A single T-SQL batch is then built that, inside one transaction,
 * deletes the store's AuditStoreTrustedCollector rows and inserts one row per entry, summing
 * @@ROWCOUNT into Count. On an SQL error the batch rolls back, resets Count to 0 and runs
 * RethrowError. The count is read back afterwards, and the installation's last update is set only
 * when the store has an active audit store database.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;


namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    ///<summary>
    ///void AuditStoreTrustedCollectorSet
    ///(
    ///   @ClientVersion      nvarchar(100),      -- always required (even if empty), checked against the version of the component executing the p/stored procedure
    ///   @AuditStoreId       bigint,
    ///   @CollectorBuffer    varbinary(max)      -- serailized XML string of TrustedComputerEntry[]
    ///   @Count              int is out          -- number of entries affected
    ///)
    ///</summary>
    public class AuditStoreTrustedCollectorSet : GatewayStoredProcedure<AuditStoreTrustedCollectorSet, AuditStoreTrustedCollectorSet.Input, AuditStoreTrustedCollectorSet.Output, AuditStoreTrustedCollectorSet.Variables>
    {
        #region Protocol

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,
            [Variable(Direction.Input)]
            CollectorBuffer,
            [Variable(Direction.Output)]
            Count
        }


        public struct Input
        {
            [InputMapping((int)Variables.AuditStoreId)]
            public int AuditStoreId;
            [InputMapping((int)Variables.CollectorBuffer)]
            public byte[] CollectorBuffer;

            public Input(int auditStoreId, byte[] collectorBuffer)
            {
                AuditStoreId = auditStoreId;
                CollectorBuffer = collectorBuffer;
            }
        }


        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        #endregion


        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, byte[] collectorBuffer, out int count)
        {
            CheckVersion(clientVersion);
            // Either general collector management rights or rights on this particular audit store
            // are enough to go on.
            if (!CanManageCollector && !CanManageAuditStoreCollector(auditStoreId))
                RaiseUnauthorizedException("You have no permission to execute AuditStoreTrustedCollectorSet stored procedure.");

            count = 0;
            TrustedComputerEntry[] collectors = (TrustedComputerEntry[])DeserializeBuffer(collectorBuffer, new string[] { typeof(TrustedComputerEntry).ToString() });

            StringBuilder sqlQuery = new StringBuilder();
            // Count starts at 0 inside the batch so the running sum below begins from a defined
            // value.
            sqlQuery.AppendLine(ToSql("SET", Variables.Count, "= 0"));
            sqlQuery.AppendLine("BEGIN TRANSACTION");
            sqlQuery.AppendLine("BEGIN TRY");

            // Clearing the store's existing rows first makes the call a full replacement: an empty
            // buffer leaves the store with no trusted collectors and Count at 0.
            sqlQuery.AppendLine(ToSql("DELETE FROM", typeof(AuditStoreTrustedCollector), "WHERE",
                                        AuditStoreTrustedCollector.AuditStoreId, "=", Variables.AuditStoreId)
            );

            List<SqlParameter> collectorParameters = new List<SqlParameter>();
            foreach (TrustedComputerEntry collector in collectors)
            {
                // Names are numbered by the list size before each add, so entries get
                // @CollectorId0, @CollectorId1 and so on. Each name is bound to its own
                // SqlParameter rather than written into the SQL text.
                string collectorParameterName = String.Format("@CollectorId{0}", collectorParameters.Count);
                collectorParameters.Add(new SqlParameter(collectorParameterName, String.Format("{0}", collector.Id)));
                // Each INSERT adds its @@ROWCOUNT to Count; for two entries that each insert one
                // row, Count ends at 2.
                sqlQuery.AppendLine(ToSql("INSERT INTO", typeof(AuditStoreTrustedCollector),
                                          "(", List(AuditStoreTrustedCollector.AuditStoreId,
                                                       AuditStoreTrustedCollector.Id),
                                          ") VALUES (",
                                          List(Variables.AuditStoreId, collectorParameterName),
                                          ")",
                                          "SET", Variables.Count, "=", Variables.Count,
                                          "+@@ROWCOUNT")
                );
            }

            sqlQuery.AppendLine("COMMIT TRANSACTION");
            sqlQuery.AppendLine("END TRY");
            sqlQuery.AppendLine("BEGIN CATCH");
            sqlQuery.AppendLine("ROLLBACK TRANSACTION");
            // Resetting Count in the catch block keeps a rolled-back run from reporting rows that
            // were not kept.
            sqlQuery.AppendLine(ToSql("SET", Variables.Count, "= 0"));
            sqlQuery.AppendLine("EXEC RethrowError");
            sqlQuery.AppendLine("END CATCH");

            using (SqlCommand cmd = CreateCommand(sqlQuery.ToString()))
            {
                cmd.Parameters.AddRange(Parameters(new Input(auditStoreId, collectorBuffer)));
                // The numbered collector parameters are added next to the Input parameters so
                // every name generated in the loop has a value.
                cmd.Parameters.AddRange(collectorParameters.ToArray());
                SqlContext.Pipe.ExecuteAndSend(cmd);
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }
            if (HasActiveAuditStoreDatabase(auditStoreId))
                SetInstallationLastUpdate();
        }
    }
}
