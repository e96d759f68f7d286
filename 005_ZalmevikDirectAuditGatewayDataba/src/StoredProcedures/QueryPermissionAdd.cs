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
    /// This class wraps a stored procedure that adds a query permission on a given query.
    /// </summary>
    public class QueryPermissionAdd : GatewayStoredProcedure<QueryPermissionAdd, QueryPermissionAdd.Input,
        QueryPermissionAdd.Output, QueryPermissionAdd.Variables>
    {
        /// <summary>
        /// Adds a query permission on a given query.
        /// </summary>
        /// <param name="clientVersion">The client version.</param>
        /// <param name="queryId">The query id.</param>
        /// <param name="trusteeSid">The trustee sid.</param>
        /// <param name="trusteeType">The trustee type.</param>
        /// <param name="accessRight">The access right.</param>
        /// <param name="count">The number of rows affected.</param>
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "QueryPermissionAdd")]
        public static void StoredProcedure(string clientVersion, int queryId, byte[] trusteeSid, int trusteeType,
            int accessRight, out int count)
        {
            CheckVersion(clientVersion);

            // verify that calling user is query owner or gateway admin
            if (!CanChangeQueryPermission(queryId))
            {
                RaiseUnauthorizedException("You have no permission to execute QueryPermissionAdd stored procedure.");
            }

            // set the initial value of the OUTPUT parameter
            count = 0;

            // The trustee is resolved before anything is written, so a SID without a Windows
            // account never gets a row.
            string userName = ResolveTrusteeName(new Input
            {
                QueryId = queryId,
                TrusteeSid = trusteeSid,
                TrusteeType = trusteeType,
                AccessRight = accessRight
            }, Variables.TrusteeSid);

            // A null or empty name throws ArgumentException; no row is inserted and count stays 0.
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("Cannot resolve trusteeSid to a Windows account");
            }

            // add all users, whether it is user or a group.
            String sql = Build(
                 "INSERT INTO", typeof(QueryPermission),
                 "(", List(QueryPermission.QueryId, QueryPermission.TrusteeSid, QueryPermission.TrusteeType, QueryPermission.AccessRight), ") VALUES (",
                 List(Variables.QueryId, Variables.TrusteeSid, Variables.TrusteeType, Variables.AccessRight),
                 ");",
                 "SET", Variables.Count, "=@@ROWCOUNT");

            // The command sets Count from @@ROWCOUNT immediately after the INSERT. Any statement
            // placed between them would make Count report that statement instead.
            using (SqlCommand cmd = CreateCommand(sql))
            {
                // InputMapping indices 0 to 3 must line up with Variables 0 to 3, and Output Count
                // index 4 with Variables.Count = 4. A mismatch binds values to the wrong columns.
                cmd.Parameters.AddRange(Parameters(new Input
                {
                    QueryId = queryId,
                    TrusteeSid = trusteeSid,
                    TrusteeType = trusteeType,
                    AccessRight = accessRight
                }));

                SqlContext.Pipe.ExecuteAndSend(cmd);
                // The output parameter is read only after the command has run, because that is
                // when its value is set.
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
            /// The trustee type.
            /// </summary>
            [InputMapping(2)]
            public int TrusteeType;

            /// <summary>
            /// The access right.
            /// </summary>
            [InputMapping(3)]
            public int AccessRight;

            /// <summary>
            /// Initializes a new instance of the Input struct.
            /// </summary>
            /// <param name="queryId">The query id.</param>
            /// <param name="trusteeSid">The trustee sid.</param>
            /// <param name="trusteeType">The trustee type.</param>
            /// <param name="accessRight">The access right.</param>
            public Input(int queryId, byte[] trusteeSid, int trusteeType, int accessRight)
            {
                QueryId = queryId;
                TrusteeSid = trusteeSid;
                this.TrusteeType = trusteeType;
                this.AccessRight = accessRight;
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
            [OutputMapping(4, SqlDbType.Int)]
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
            /// The trustee type.
            /// </summary>
            [Variable(Direction.Input)]
            TrusteeType = 2,

            /// <summary>
            /// The access right.
            /// </summary>
            [Variable(Direction.Input)]
            AccessRight = 3,

            /// <summary>
            /// The number of rows affected.
            /// </summary>
            [Variable(Direction.Output)]
            Count = 4,
        }
    }
}
