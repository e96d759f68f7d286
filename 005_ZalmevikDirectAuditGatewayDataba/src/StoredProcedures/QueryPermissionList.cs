namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;

    /// <summary>
    /// This class wraps a stored procedure that lists the list of query permissions for a given query.
    /// </summary>
    public class QueryPermissionList : GatewayStoredProcedure<QueryPermissionList, QueryPermissionList.Input,
        QueryPermissionList.Output, QueryPermissionList.Variables>
    {
        /// <summary>
        /// Lists the list of query permissions for a given query.
        /// </summary>
        /// <param name="clientVersion">The client version.</param>
        /// <param name="queryId">The query id.</param>
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "QueryPermissionList")]
        public static void StoredProcedure(string clientVersion, int queryId)
        {
            CheckVersion(clientVersion);

            // The column order here must match the Output ColumnMapping indices: TrusteeSid 0,
            // TrusteeType 1, QueryId 2, AccessRight 3.
            String sql = Build(
                "SELECT", List(QueryPermission.TrusteeSid, QueryPermission.TrusteeType, QueryPermission.QueryId, QueryPermission.AccessRight),
                "FROM", typeof(QueryPermission),
                "WHERE", QueryPermission.QueryId, "=", Variables.QueryId);

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // The query id is bound as a parameter through Input index 0, matching
                // Variables.QueryId = 0; it is not placed in the SQL text.
                cmd.Parameters.AddRange(Parameters(new Input(queryId)));
                // Rows stream straight to the caller. An unknown query id returns an empty result
                // set, not an error.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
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
            /// Initializes a new instance of the Input struct.
            /// </summary>
            /// <param name="queryId">The query id.</param>
            public Input(int queryId)
            {
                QueryId = queryId;
            }
        }

        /// <summary>
        /// The rows returned by the stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The trustee sid.
            /// </summary>
            [ColumnMapping(typeof(QueryPermission), 0)]
            public byte[] TrusteeSid;

            /// <summary>
            /// The trustee type.
            /// </summary>
            [ColumnMapping(typeof(QueryPermission), 1)]
            public int TrusteeType;

            /// <summary>
            /// The query id.
            /// </summary>
            [ColumnMapping(typeof(QueryPermission), 2)]
            public int QueryId;

            /// <summary>
            /// The access right.
            /// </summary>
            [ColumnMapping(typeof(QueryPermission), 3)]
            public int AccessRight;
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
        }
    }
}
