namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.ReportingDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    /// <summary>
    /// Add a new scope name to the scopes of an audit server database.
    /// </summary>
    public class AuditServerScopeAdd : ReportingStoredProcedure<AuditServerScopeAdd, AuditServerScopeAdd.Input, AuditServerScopeAdd.Output, AuditServerScopeAdd.Variables>
    {
        /// <summary>
        /// On condition that the client version is correct, add the new name.
        /// </summary>
        /// <param name="clientVersion">Client version string of the PowerShell hosting this stored procedure.</param>
        /// <param name="auditServerDatabaseId">Identifier of the audit server database row.</param>
        /// <param name="name">Scope name to add.</param>
        /// <param name="count">To receive count of the rows added.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, int auditServerDatabaseId, string name, out int count)
        {
            CheckVersion(clientVersion);
            // @@ROWCOUNT is read straight after the INSERT, before any other statement can reset
            // it, so Count holds the rows inserted: 1 on success.
            var sql = Build("INSERT INTO", typeof(AuditServerScope), "(", List(AuditServerScope.AuditServerDatabaseId, AuditServerScope.Name), ")", "VALUES", "(", List(Variables.AuditServerDatabaseId, Variables.Name), ")", "SET", Variables.Count, "=@@ROWCOUNT");
            using (var command = CreateCommand(sql))
            {
                // Each input parameter takes its SQL type and size from the table column it is
                // stored in, so values are typed to match that column.
                command.Parameters.AddRange(Parameters(new Input(auditServerDatabaseId, name)).DefineReferenceTableColumn(Variables.AuditServerDatabaseId, AuditServerScope.AuditServerDatabaseId).DefineReferenceTableColumn(Variables.Name, AuditServerScope.Name));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Preset so count is defined even when the output variable cannot be read back.
                count = default(int);
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
        #region Nested Type: Input
        /// <summary>
        /// Values for the scope to add.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Initialize with the provided values.
            /// </summary>
            /// <param name="auditServerDatabaseId">Identifier of the audit server database row.</param>
            /// <param name="name">Scope name to add.</param>
            public Input(int auditServerDatabaseId, string name)
            {
                AuditServerDatabaseId = auditServerDatabaseId;
                Name = name;
            }
            /// <summary>
            /// Ties this field to the parameter through the ordinal of the Variables member, so the
            /// enum order carries meaning.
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
            /// The order of these members gives the ordinals that the Input and Output mappings
            /// use.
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
