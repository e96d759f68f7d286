/*
 * Switches an audit store's active database and records the switch in the activation history.
 * After the version and permission checks, one transaction on the context connection updates the
 * ActiveDatabaseId column of the store row and counts the rows it changed. Only when that count is
 * positive does it insert a history row, copying store Id and Guid from the chosen
 * AuditStoreDatabase row and stamping it with the current UTC time. The installation last-update
 * step runs after the transaction, and only when a store row changed. The history rows written
 * here are the ones the history lookup procedures query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using System.Transactions;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Set Audit Store Active database
    /// </summary>
    public class AuditStoreActiveDatabaseSet : GatewayStoredProcedure<AuditStoreActiveDatabaseSet, AuditStoreActiveDatabaseSet.Input, 
        AuditStoreActiveDatabaseSet.Output, AuditStoreActiveDatabaseSet.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,

            [Variable(Direction.Input)]
            ActiveDatabaseId,

            [Variable(Direction.Output)]
            Count,
        }

        public struct Input
        {
            [InputMapping(order: 0)]
            public int AuditStoreId;

            [InputMapping(order: 1)]
            public int ActiveDatabaseId;

            public Input(
                int auditStoreId,
                int activeDatabaseId)
            {
                this.AuditStoreId = auditStoreId;
                this.ActiveDatabaseId = activeDatabaseId;
            }
        }

        public struct Output
        {
            [OutputMapping(order: 2, type: System.Data.SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int auditStoreId,
            int activeDatabaseId,
            out int count)
        {
            // Both checks run before the transaction opens, so a rejected caller never touches the
            // tables.
            CheckVersion(clientVersion);
            if (!CanManageAuditStore(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreActiveDatabaseSet stored procedure.");
            }

            // Required joins an ambient transaction if one exists, or starts one. Leaving the
            // scope without Complete, for example on an exception, rolls back the update and the
            // insert together.
            using (TransactionScope transactionScope = new TransactionScope(
                TransactionScopeOption.Required))
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                // The context connection is opened inside the scope so that both commands run
                // under the same transaction.
                connection.Open();

                // The out parameter gets its default here; it stays 0 unless the UPDATE matches a
                // store row.
                count = 0;

                // update active database id of audit store
                string expression = Build(
                                    "UPDATE",
                                    typeof(Tables.AuditStore),
                                    "SET",
                                    Tables.AuditStore.ActiveDatabaseId,
                                    "=",
                                    Variables.ActiveDatabaseId,
                                    "WHERE",
                                    Tables.AuditStore.Id,
                                    "=",
                                    Variables.AuditStoreId,
                                    "SET",
                                    Variables.Count,
                                    "=@@ROWCOUNT");

                using (SqlCommand command = CreateCommand(connection, expression))
                {
                    command.Parameters.AddRange(Parameters(new Input(auditStoreId, activeDatabaseId)));
                    command.ExecuteNonQuery();
                    SqlHelper.GetValue(command, Variables.Count, ref count);
                }

                // No history is written when the store Id matched nothing, which keeps history
                // rows tied to real switches.
                if (count > 0)
                {
                    // insert active history to table AuditStoreActiveDatabaseHistory
                    expression = Build(
                                    "INSERT INTO ",
                                    typeof(Tables.AuditStoreActiveDatabaseHistory),
                                    "(",
                                    List(new object[]
                                    {
                                        Tables.AuditStoreActiveDatabaseHistory.AuditStoreId,
                                        Tables.AuditStoreActiveDatabaseHistory.Guid,
                                        Tables.AuditStoreActiveDatabaseHistory.ActiveTime,
                                    }),
                                    ")",
                                    "SELECT",
                                    List(Tables.AuditStoreDatabase.AuditStoreId, Tables.AuditStoreDatabase.Guid, "getutcdate()"),
                                    "FROM",
                                    typeof(Tables.AuditStoreDatabase),
                                    "WHERE",
                                    Tables.AuditStoreDatabase.Id,
                                    "=",
                                    Variables.ActiveDatabaseId);

                    using (SqlCommand command = CreateCommand(connection, expression))
                    {
                        // Each SqlCommand carries its own parameter collection, so the parameters
                        // are built again for the insert.
                        command.Parameters.AddRange(Parameters(new Input(auditStoreId, activeDatabaseId)));
                        command.ExecuteNonQuery();
                    }
                }

                // Complete marks the work for commit; the commit itself happens when the scope is
                // disposed at the end of the using block.
                transactionScope.Complete();
            }

            // This runs outside the transaction, after commit, and only when a store row was
            // actually changed.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }
    }
}
