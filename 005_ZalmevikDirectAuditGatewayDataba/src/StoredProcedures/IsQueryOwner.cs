using System.Data;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure determines if a specifies user is the saved search owner
    /// </summary>
    public class IsQueryOwner :
        GatewayStoredProcedure<
            IsQueryOwner,
            IsQueryOwner.Input,
            IsQueryOwner.Output,
            IsQueryOwner.Variables
        >
    {
        /// <summary>
        /// Determines if a specifies user is the saved search owner
        /// </summary>
        /// <param name="clientVersion">The TSQL string representing the client's version number.  The format is "A.B" or "Major.Minor"</param>
        /// <param name="queryId">the ID of the saved search</param>
        /// <param name="result">the result</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int queryId,
            out bool result
        )
        {
            // Reject unsupported client versions before the ownership lookup runs.
            CheckVersion(clientVersion);
            // The generic arguments are spelled out, so this calls the base class member of the
            // same name rather than the nested type. The saved search ID takes input position 0,
            // so the bit result maps to output position 1.
            result = GatewayStoredProcedure<IsQueryOwner, Input, Output, Variables>.IsQueryOwner(queryId);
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
            /// the result
            /// </summary>
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Result;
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
            Result
        }
    }
}
