using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;


using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure returns the caller's permission to an audit role
    /// </summary>
    public class GetAuditRolePermission :
        GatewayStoredProcedure<
            GetAuditRolePermission,
            GetAuditRolePermission.Input,
            GetAuditRolePermission.Output,
            GetAuditRolePermission.Variables
        >
    {
        /// <summary>
        /// Returns the caller's permission to an audit role
        /// </summary>
        /// <param name="clientVersion">The TSQL string representing the client's version number.  The format is "A.B" or "Major.Minor"</param>
        /// <param name="roleId">the ID of the audit role</param>
        /// <param name="accessRight">The access right of the caller</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int roleId,
            out int accessRight
        )
        {
            // Reject unsupported client versions before any query is built or run.
            CheckVersion(clientVersion);

            // The starting value is embedded in the SET statement below, so it must be assigned
            // before Build is called. It is 0 when the role has no row for the caller.
            accessRight = 0;

            // Only rows for this audit role count. Within them, every row whose trustee SID is in
            // the caller's login token is OR-ed in. For example, 2 and 8 give 10.
            string procedure = Build(
                "SET", Variables.AccessRight, "=", accessRight,
                "SELECT",
                    Variables.AccessRight, "=", Variables.AccessRight, "|", AuditRolePermission.AccessRight,
                "FROM", typeof(AuditRolePermission),
                "WHERE",
                    AuditRolePermission.RoleId, "=", Variables.RoleId,
                    "AND",
                    AuditRolePermission.TrusteeSid, "IN (", LoginToken, ")"
            );

            using (SqlCommand command = CreateCommand(procedure))
            {
                // Supplies the role ID as input position 0, which is why AccessRight maps to
                // output position 1.
                command.Parameters.AddRange(Parameters(new Input(roleId)));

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
            /// the ID of the audit role
            /// </summary>
            [InputMapping(0)]
            public int RoleId;

            /// <summary>
            /// to initialize the input variables
            /// </summary>
            /// <param name="roleId">the ID of the audit role</param>
            public Input(int roleId)
            {
                // The only input field. Its position must stay in step with the Variables enum
                // order.
                RoleId = roleId;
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
            /// An input variable that is mapped to the first input parameter (@roleId)
            /// </summary>
            [Variable(Direction.Input)]
            RoleId,

            /// <summary>
            /// An output variable that is mapped to the return value
            /// </summary>
            [Variable(Direction.Output)]
            AccessRight
        }
    }
}
