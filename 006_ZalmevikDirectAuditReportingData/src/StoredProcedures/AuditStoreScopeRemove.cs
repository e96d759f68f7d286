/*
 * Deletes the AuditStoreScope rows whose name and audit store ID both match the given values, and
 * reports how many rows were removed. After the client version check, the T-SQL text is assembled
 * from table column members and Variables members, bound to parameters built from an Input value,
 * run through the SQL pipe, and the Count output variable is read back into the out parameter.
 * Input, Output and Variables are linked by shared positions 0, 1 and 2.
 */
using System.Data;
using System.Data.SqlClient;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures {
    /// <summary>
    /// Remove an Audit Store scope.
    /// </summary>
    public class AuditStoreScopeRemove : ReportingStoredProcedure<AuditStoreScopeRemove, AuditStoreScopeRemove.Input, AuditStoreScopeRemove.Output, AuditStoreScopeRemove.Variables> {
        /// <summary>
        /// Remove an Audit Store scope.
        /// </summary>
        /// <param name="clientVersion">Optional</param>
        /// <param name="auditStoreId">Required</param>
        /// <param name="name">Required</param>
        /// <param name="count">Required</param>
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid,
            ExecuteBy="reportingengine")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, string name,
            out int count) {
            ReportingStoredProcedure<AuditStoreScopeRemove, AuditStoreScopeRemove.Input, AuditStoreScopeRemove.Output,
                AuditStoreScopeRemove.Variables>.CheckVersion(clientVersion);

            // Initialize outputs
            count = 0;

            /*
                DELETE FROM AuditStoreScope
                WHERE Name = @Name AND AuditStoreId = @AuditStoreId
                SET @Count = @@ROWCOUNT
             */
            string sql = Build(
                "DELETE FROM", typeof(AuditStoreScope),
                "WHERE", AuditStoreScope.Name, "=", Variables.Name,
                "AND", AuditStoreScope.AuditStoreId, "=", Variables.AuditStoreId,
                "SET", Variables.Count, "=@@ROWCOUNT"
            );

            using( SqlCommand command = CreateCommand(sql) ) {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, name)));

                SqlContext.Pipe.ExecuteAndSend(command);

                // @@ROWCOUNT is set right after the DELETE, so count is the number of deleted
                // rows, and 0 when no row matches both the name and the store ID.
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        public struct Input {
            [InputMapping(0)]
            public int AuditStoreId;
            [InputMapping(1)]
            public string Name;

            public Input(int auditStoreId, string name) {
                AuditStoreId = auditStoreId;
                Name = name;
            }
        }

        /// <summary>
        /// Count is at position 2, matching Variables.Count, and is typed as SQL int.
        /// </summary>
        public struct Output {
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Each value is the mapping index used in Input and Output, so renumbering one member
        /// breaks the link between that field and its variable.
        /// </summary>
        public enum Variables {
            [Variable(Direction.Input)]
            AuditStoreId = 0,
            [Variable(Direction.Input)]
            Name = 1,
            [Variable(Direction.Output)]
            Count = 2,
        }
    }
}
