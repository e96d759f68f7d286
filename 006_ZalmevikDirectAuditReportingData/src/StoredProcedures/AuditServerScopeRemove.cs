namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.ReportingDatabase.Tables;
    /// <summary>
    /// Remove a scope name from the scopes of an audit server database.
    /// </summary>
    public class AuditServerScopeRemove : ReportingStoredProcedure<AuditServerScopeRemove, AuditServerScopeRemove.Input, AuditServerScopeRemove.Output, AuditServerScopeRemove.Variables>
    {
        /// <summary>
        /// On condition that the client version is correct, remove the scope name.
        /// </summary>
        /// <param name="clientVersion">Client version string of the PowerShell hosting this stored procedure.</param>
        /// <param name="auditServerDatabaseId">Identifier of the audit server database row.</param>
        /// <param name="name">Scope name to remove.</param>
        /// <param name="count">To receive count of the rows removed.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, int auditServerDatabaseId, string name, out int count)
        {
            CheckVersion(clientVersion);
            // Assigned before any SQL runs so the out parameter holds 0 unless the read-back below
            // succeeds.
            count = default(int);
            // Both the name and the database id have to match, so a scope name used by several
            // audit server databases is deleted only for this one; when nothing matches, Count is
            // 0.
            var sql = Build("DELETE FROM", typeof(AuditServerScope), "WHERE", AuditServerScope.Name, "=", Variables.Name, "AND", AuditServerScope.AuditServerDatabaseId , "=", Variables.AuditServerDatabaseId, "SET", Variables.Count, "=@@ROWCOUNT");
            using (var command = CreateCommand(sql))
            {
                // Unlike the add procedure, no reference column is supplied here, so the
                // parameters take their types from the Input fields alone.
                command.Parameters.AddRange(Parameters(new Input(auditServerDatabaseId, name)));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
        #region Nested Type: Input
        /// <summary>
        /// Values for the scope to remove.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Initialize with the provided values.
            /// </summary>
            /// <param name="auditServerDatabaseId">Identifier of the audit server database row.</param>
            /// <param name="name">Scope name to remove.</param>
            public Input(int auditServerDatabaseId, string name)
            {
                AuditServerDatabaseId = auditServerDatabaseId;
                Name = name;
            }
            /// <summary>
            /// Bound by ordinal to the Variables enum; reordering that enum moves the binding.
            /// </summary>
            [InputMapping((int)Variables.AuditServerDatabaseId)]
            public int AuditServerDatabaseId;
            [InputMapping((int)Variables.Name)]
            public string Name;
        }
        #endregion
        #region Nested Type: Output
        /// <summary>
        /// Schema of the output table in this stored procedure.
        /// </summary>
        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }
        #endregion
        #region Nested Type: Variables
        /// <summary>
        /// Parameters to this stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// These ordinals are referenced by the Input and Output mapping attributes.
            /// </summary>
            [Variable(Direction.Input)]
            AuditServerDatabaseId,
            [Variable(Direction.Input)]
            Name,
            [Variable(Direction.Output)]
            Count,
        }
        #endregion
    }
}
