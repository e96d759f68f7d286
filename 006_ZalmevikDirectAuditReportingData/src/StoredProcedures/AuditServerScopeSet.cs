namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    /// <summary>
    /// Set the scopes of an audit server database based upon the set of scope names provided.
    /// </summary>
    public class AuditServerScopeSet : ReportingStoredProcedure<AuditServerScopeSet, AuditServerScopeSet.Input, AuditServerScopeSet.Output, AuditServerScopeSet.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, int auditServerDatabaseId, byte[] scopeBuffer, out int count)
        {
            // A version mismatch stops the procedure before any scope is read or changed.
            CheckVersion(clientVersion);
            count = default(int);
            List<string> currentScope = new List<string>();
            List<string> newScope = new List<string>();
            // An absent buffer gives a null array, which is treated as an empty set, so every
            // existing scope for this database is then removed.
            string[] result = (string[])DeserializeBuffer(scopeBuffer, null);
            if (result != null)
                newScope.AddRange(result);
            // Reads every scope over the context connection and keeps only this database's rows,
            // so all the changes run in the calling session.
            foreach (AuditServerScopeList.Output row in AuditServerScopeList.Execute("context connection=true", default(AuditServerScopeList.Input)))
            {
                if (row.AuditServerDatabaseId == auditServerDatabaseId)
                    currentScope.Add(row.Name);
            }
            // Removals run before additions. Example: current {a,b} and new {b,c} removes a, then
            // adds c, leaving count at 2.
            foreach (string name in currentScope)
            {
                if (!newScope.Contains(name))
                {
                    AuditServerScopeRemove.ExecuteNonQuery("context connection=true", new AuditServerScopeRemove.Input(auditServerDatabaseId, name));
                    // count is the number of add and remove calls made, not a total of affected
                    // rows reported by the database.
                    count++;
                }
            }
            // A name repeated in the buffer and not yet stored is added once for each time it
            // appears, because currentScope is never updated inside this loop.
            foreach (string name in newScope)
            {
                if (!currentScope.Contains(name))
                {
                    AuditServerScopeAdd.ExecuteNonQuery("context connection=true", new AuditServerScopeAdd.Input(auditServerDatabaseId, name));
                    count++;
                }
            }
        }
        #region Nested Type: Input
        /// <summary>
        /// Values for the scopes to set.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Initialize with the provided values.
            /// </summary>
            /// <param name="auditServerDatabaseId">Identifier of the audit server database row.</param>
            /// <param name="scopeBuffer">Buffer containing a serialized string array. Each string is a scope name.</param>
            public Input(int auditServerDatabaseId, byte[] scopeBuffer)
            {
                AuditServerDatabaseId = auditServerDatabaseId;
                ScopeBuffer = scopeBuffer;
            }
            [InputMapping((int)Variables.AuditServerDatabaseId)]
            public int AuditServerDatabaseId;
            [InputMapping((int)Variables.ScopeBuffer)]
            public byte[] ScopeBuffer;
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
            [Variable(Direction.Input)]
            AuditServerDatabaseId,
            [Variable(Direction.Input)]
            ScopeBuffer,
            [Variable(Direction.Output)]
            Count,
        }
        #endregion
    }
}
