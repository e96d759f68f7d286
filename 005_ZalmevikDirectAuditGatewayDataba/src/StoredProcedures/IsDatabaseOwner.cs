using Microsoft.SqlServer.Server;
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure determines if a specifies user is the database owner.
    /// </summary>
    public class IsDatabaseOwner :
        GatewayStoredProcedure<
            IsDatabaseOwner,
            IsDatabaseOwner.Input,
            IsDatabaseOwner.Output,
            IsDatabaseOwner.Variables
        >
    {
        /// <summary>
        /// Determines if a specifies user is the database owner.
        /// </summary>
        /// <param name="clientVersion">The TSQL string representing the client's version number.  The format is "A.B" or "Major.Minor"</param>
        /// <param name="result">the result</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            out bool result
        )
        {
            // Reject unsupported client versions before the ownership check is made. No SQL batch
            // is built here; the answer comes straight from the base class.
            CheckVersion(clientVersion);
            // The generic arguments are spelled out, so this reads the base class member of the
            // same name rather than the nested type. Output maps the result as a bit at position 0
            // because there are no inputs.
            result = GatewayStoredProcedure<IsDatabaseOwner, Input, Output, Variables>.IsDatabaseOwner;
        }
        /// <summary>
        /// The output of the stored procedure
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// the result
            /// </summary>
            [OutputMapping(0, SqlDbType.Bit)]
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
            /// An output variable that is mapped to the return value
            /// </summary>
            [Variable(Direction.Output)]
            Result
        }
        public struct Input { }
    }
}
