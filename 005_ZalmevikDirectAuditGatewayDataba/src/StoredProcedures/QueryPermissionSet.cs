namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using System.Text;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;

    /// <summary>
    /// This class wraps a stored procedure that replaces all query permissions on a given query with values specified.
    /// </summary>
    public class QueryPermissionSet : GatewayStoredProcedure<QueryPermissionSet, QueryPermissionSet.Input,
        QueryPermissionSet.Output, QueryPermissionSet.Variables>
    {
        /// <summary>
        /// Replaces all query permissions on a given query with values specified.
        /// </summary>
        /// <param name="clientVersion">The client version.</param>
        /// <param name="queryId">The query id.</param>
        /// <param name="aceBuffer">The ACE buffer from where the query permission values are deserialized from.</param>
        /// <param name="count">The number of rows affected.</param>
        [SqlProcedure(Name = "QueryPermissionSet")]
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int queryId, byte[] aceBuffer, out int count)
        {
            CheckVersion(clientVersion);

            // verify that calling user is query owner or gateway admin
            if (!CanChangeQueryPermission(queryId))
            {
                RaiseUnauthorizedException("You have no permission to execute QueryPermissionSet stored procedure.");
            }

            // set the initial value of the OUTPUT parameter
            count = 0;

            // deserialize OLE BLOB
            AceEntry[] entries = (AceEntry[])DeserializeBuffer(aceBuffer, new string[] { "Zalmevik.DirectAudit.GatewayDatabase.AceEntry" });

            // The current trustees are read before the replacing batch runs; read afterwards, they
            // would already be the new list and no removed trustee could be found.
            var existingTrusteeSids = new List<byte[]>();
            // The list procedure runs on the context connection, in the same session as this call.
            Permission.GetExistingTrusteeSids<QueryPermissionList.Output>(
                QueryPermissionList.Execute("context connection=true", new QueryPermissionList.Input(queryId)),
                o => existingTrusteeSids.Add(o.TrusteeSid));

            // Removed trustees are worked out from the old list and the new entries before any row
            // changes.
            var trusteeSidsToRemoveUserAccount = Permission.GetRemovedTrusteeSids(entries, existingTrusteeSids);
            // Accounts for the new entries are processed before the rows that reference them are
            // inserted.
            UserAccountsAdd.Process(entries);

            var sql = new StringBuilder();
            sql.AppendLine(ToSql("SET", Variables.Count, "= 0"));
            // The delete and all inserts share one transaction, so the query keeps either its old
            // permission set or the complete new one.
            sql.AppendLine("BEGIN TRANSACTION");
            sql.AppendLine("BEGIN TRY");

            // Every existing row for the query is deleted. An empty entry array leaves the query
            // with no permissions and Count at 0.
            sql.AppendLine(ToSql(
                "DELETE FROM", typeof(QueryPermission),
                "WHERE", QueryPermission.QueryId, "=", Variables.QueryId));

            foreach (var entry in entries)
            {
                // Each entry's values become literals in the batch text; only QueryId and
                // AceBuffer are bound parameters. Count adds @@ROWCOUNT right after each insert,
                // so three entries give a Count of 3.
                sql.AppendLine(ToSql(
                    "INSERT INTO", typeof(QueryPermission),
                    "(", List(QueryPermission.QueryId, QueryPermission.TrusteeSid, QueryPermission.TrusteeType, QueryPermission.AccessRight), ") VALUES (",
                    List(Variables.QueryId, entry.TrusteeSid, entry.TrusteeType.ToString(), entry.AccessRight.ToString()), ")",
                    "SET", Variables.Count, "=", Variables.Count, "+@@ROWCOUNT"));
            }

            // COMMIT sits inside TRY, so a failing insert jumps to CATCH before anything is
            // committed.
            sql.AppendLine("COMMIT TRANSACTION");
            sql.AppendLine("END TRY");
            sql.AppendLine("BEGIN CATCH");
            // After the rollback, Count is reset so that a failed replace reports 0 rows.
            sql.AppendLine("ROLLBACK TRANSACTION");
            sql.AppendLine(ToSql("SET", Variables.Count, "= 0"));
            sql.AppendLine("EXEC RethrowError");
            sql.AppendLine("END CATCH");

            var fullSql = sql.ToString();
            // The whole batch runs as one command, so TRY/CATCH covers every statement in it.
            using (SqlCommand cmd = CreateCommand(fullSql))
            {
                cmd.Parameters.AddRange(Parameters(new Input
                {
                    QueryId = queryId,
                    AceBuffer = aceBuffer
                }));
                SqlContext.Pipe.ExecuteAndSend(cmd);
                
                count = 0;
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
            }

            // Check all removed TrusteeSid has been removed from query permissions, remove duplicated Windows User Accounts
            Permission.RemoveUserAccounts(trusteeSidsToRemoveUserAccount);
        }

        /// <summary>
        /// The input parameters of the stored procedure.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The query id.
            /// </summary>
            [InputMapping(0)]
            public int QueryId;

            /// <summary>
            /// The serialized ACE buffer.
            /// </summary>
            [InputMapping(1)]
            public byte[] AceBuffer;

            /// <summary>
            /// Initializes a new instance of the Input struct.
            /// </summary>
            /// <param name="queryId">The query id.</param>
            /// <param name="aceBuffer">The serialized ACE buffer.</param>
            public Input(int queryId, byte[] aceBuffer)
            {
                QueryId = queryId;
                AceBuffer = aceBuffer;
            }
        }

        /// <summary>
        /// The output parameters of the stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The number of rows affected.
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// The variables of the stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// The query id.
            /// </summary>
            [Variable(Direction.Input)]
            QueryId = 0,

            /// <summary>
            /// The serialized ACE buffer.
            /// </summary>
            [Variable(Direction.Input)]
            AceBuffer = 1,

            /// <summary>
            /// The number of rows affected.
            /// </summary>
            [Variable(Direction.Output)]
            Count = 2,
        }
    }
}
