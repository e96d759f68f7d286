using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure returns the caller's permission to a saved search
    /// </summary>
    public class GetQueryPermission :
        GatewayStoredProcedure<
            GetQueryPermission,
            GetQueryPermission.Input,
            GetQueryPermission.Output,
            GetQueryPermission.Variables
        >
    {
        /// <summary>
        /// Returns the caller's permission to a saved search
        /// </summary>
        /// <param name="clientVersion">The TSQL string representing the client's version number.  The format is "A.B" or "Major.Minor"</param>
        /// <param name="queryId">the ID of the saved search</param>
        /// <param name="accessRight">The access right of the caller</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int queryId,
            out int accessRight
        )
        {
            // Reject unsupported client versions before any query is built or run.
            CheckVersion(clientVersion);

            // The starting value is embedded in the SET statement below, so it must be assigned
            // before Build is called. It is 0 when the saved search has no row for the caller.
            accessRight = 0;

            // Only rows for this saved search count. Within them, every row whose trustee SID is
            // in the caller's login token is OR-ed in. For example, 4 and 1 give 5.
            string procedure = Build(
                "SET", Variables.AccessRight, "=", accessRight,
                "SELECT", 
                    Variables.AccessRight, "=", Variables.AccessRight, "|", QueryPermission.AccessRight,
                "FROM", typeof(QueryPermission),
                "WHERE",
                    QueryPermission.QueryId, "=", Variables.QueryId,
                    "AND",
                    QueryPermission.TrusteeSid, "IN (", LoginToken, ")"
            );

            using (SqlCommand command = CreateCommand(procedure))
            {
                // Supplies the saved search ID as input position 0, which is why AccessRight maps
                // to output position 1.
                command.Parameters.AddRange(Parameters(new Input(queryId)));

                // The batch must run before the output variable can be read back.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Copies the accumulated bitmask from the output variable into the out parameter.
                SqlHelper.GetValue(command, Variables.AccessRight, ref accessRight);
            }
        }
        /// <summary>
        /// The input of the stored procedure
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// the ID of the saved search
            /// </summary>
            [InputMapping(0)]
            public int QueryId;
            /// <summary>
            /// to initialize the input variables
            /// </summary>
            /// <param name="queryId">the ID of the saved search</param>
            public Input(int queryId)
            {
                // The only input field. Its position must stay in step with the Variables enum
                // order.
                QueryId = queryId;
            }
        }
        /// <summary>
        /// The output of the stored procedure
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The access right of the caller
            /// </summary>
            [OutputMapping(1, SqlDbType.Int)]
            public int AccessRight;
        }
        /// <summary>
        /// The variables of the procedure,
        /// 1. an input variable such as Variables.Begin is in the input parameter list
        /// 2. an output variable such as Variables.Min is out the output parameter list
        /// 3. an innner variable such as Variables.Temp is not in both lists
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// An input variable that is mapped to the first input parameter (@QueryId)
            /// </summary>
            [Variable(Direction.Input)]
            QueryId,
            /// <summary>
            /// An output variable that is mapped to the return value
            /// </summary>
            [Variable(Direction.Output)]
            AccessRight
        }
    }
}
