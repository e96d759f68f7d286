namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Zalmevik.DirectAudit.GatewayDatabase.Tables;

    /// <summary>
    /// This class wraps a stored procedure that removes a query permission on a given query.
    /// </summary>
    public class QueryPermissionRemove : GatewayStoredProcedure<QueryPermissionRemove,
        QueryPermissionRemove.Input, QueryPermissionRemove.Output, QueryPermissionRemove.Variables>
    {
        /// <summary>
        /// Removes a query permission on a given query.
        /// </summary>
        /// <param name="clientVersion">The client version.</param>
        /// <param name="queryId">The query id.</param>
        /// <param name="trusteeSid">The trustee sid.</param>
        /// <param name="count">The number of rows affected.</param>
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "QueryPermissionRemove")]
        public static void StoredProcedure(string clientVersion, int queryId, byte[] trusteeSid, out int count)
        {
            CheckVersion(clientVersion);

            // set the initial value of the OUTPUT parameter
            count = 0;

            // verify that calling user is query owner or gateway admin
            if (!CanChangeQueryPermission(queryId))
            {
                RaiseUnauthorizedException("You have no permission to execute QueryPermissionRemove stored procedure.");
            }

            // Rows match on both query id and trustee SID; TrusteeType plays no part. A SID with
            // no row deletes nothing and leaves Count at 0 without an error.
            String sql = Build(
                "DELETE FROM", typeof(QueryPermission),
                "WHERE", QueryPermission.QueryId, "=", Variables.QueryId,
                "AND", QueryPermission.TrusteeSid, "=", Variables.TrusteeSid, ";",
                "SET", Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // Only the two inputs are bound. Count uses index 2 in both Output and Variables,
                // and those must stay equal.
                cmd.Parameters.AddRange(Parameters(new Input()
                {
                    QueryId = queryId,
                    TrusteeSid = trusteeSid
                }));

                SqlContext.Pipe.ExecuteAndSend(cmd);
                // The output parameter is read after execution, when its value has been set.
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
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
            /// The trustee sid.
            /// </summary>
            [InputMapping(1)]
            public byte[] TrusteeSid;

            /// <summary>
            /// Initializes a new instance of the Input struct.
            /// </summary>
            /// <param name="queryId">The query id.</param>
            /// <param name="trusteeSid">The trustee sid.</param>
            public Input(int queryId, byte[] trusteeSid)
            {
                QueryId = queryId;
                TrusteeSid = trusteeSid;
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
            /// The trustee sid.
            /// </summary>
            [Variable(Direction.Input)]
            TrusteeSid = 1,

            /// <summary>
            /// The number of rows affected.
            /// </summary>
            [Variable(Direction.Output)]
            Count = 2,
        }
    }
}
