namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.ReportingDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    /// <summary>
    /// Retrieve a list of audit server scopes.
    /// </summary>
    public partial class AuditServerScopeList : ReportingStoredProcedure<AuditServerScopeList, AuditServerScopeList.Input, AuditServerScopeList.Output, AuditServerScopeList.Variables>
    {
        public struct Input { } public enum Variables { }
        /// <summary>
        /// On condition that the client version is correct, return a list of audit server scopes.
        /// </summary>
        /// <param name="clientVersion">Client version string of the PowerShell hosting this stored procedure.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);
            // Every column of the scope table is returned with no filter, so the caller receives
            // the scopes of all audit server databases.
            var sql = Build("SELECT", AllColumns, "FROM", typeof(AuditServerScope));
            using (var command = CreateCommand(sql))
            {
                // Send the result set back to the client.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        #region Nested Type: Output
        /// <summary>
        /// Schema of the output table in this stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Binds this field to a table column by the column's ordinal; the field order here
            /// needs to match the columns the SELECT returns.
            /// </summary>
            [ColumnMapping(typeof(AuditServerScope), (int)AuditServerScope.AuditServerDatabaseId)]
            // Property used by the mapping attribute.
            #pragma warning disable 649
            public int AuditServerDatabaseId;
            /// <summary>
            /// The warning disabled above stays off until the restore below, covering both fields
            /// that only the mapping attribute assigns.
            /// </summary>
            [ColumnMapping(typeof(AuditServerScope), (int)AuditServerScope.Name)]
            // Property used by the mapping attribute.
            public string Name;
            #pragma warning restore 649
        }
        #endregion
    }
}
