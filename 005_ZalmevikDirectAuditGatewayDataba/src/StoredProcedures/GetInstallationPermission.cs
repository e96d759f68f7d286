using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure returns the caller's installation permission
    /// </summary>
    public class GetInstallationPermission :
        GatewayStoredProcedure<
            GetInstallationPermission,
            GetInstallationPermission.Input,
            GetInstallationPermission.Output,
            GetInstallationPermission.Variables
        >
    {
        /// <summary>
        /// Returns the caller's installation permission
        /// </summary>
        /// <param name="clientVersion">The TSQL string representing the client's version number.  The format is "A.B" or "Major.Minor"</param>
        /// <param name="accessRight">The access right of the caller</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            out int accessRight
        )
        {
            // Reject unsupported client versions before any query is built or run.
            CheckVersion(clientVersion);            

            // The starting value is embedded in the SET statement below, so it must be assigned
            // before Build is called. It is also the result when no permission row matches.
            accessRight = 0;

            // OR-combines the AccessRight of every row whose trustee SID appears in the caller's
            // login token. For example, rows holding 1 and 4 give 5. With no matching rows the
            // variable stays 0.
            string procedure = Build(
                "SET", Variables.AccessRight, "=", accessRight,
                "SELECT",
                    Variables.AccessRight, "=", Variables.AccessRight, "|", InstallationPermission.AccessRight,
                "FROM", typeof(InstallationPermission),
                "WHERE",
                    InstallationPermission.TrusteeSid, "IN (", LoginToken, ")"
            );

            using (SqlCommand command = CreateCommand(procedure))
            {
                // There are no input parameters, so the default Input contributes only the output
                // variable.
                command.Parameters.AddRange(Parameters(new Input()));

                // The batch must run before the output variable can be read back.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Copies the accumulated bitmask from the output variable into the out parameter.
                SqlHelper.GetValue(command, Variables.AccessRight, ref accessRight);
            }
        }

        /// <summary>
        /// The output of the stored procedure
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// the access right of the caller
            /// </summary>
            [OutputMapping(0, SqlDbType.Int)]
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
            /// An output variable that is mapped to the return value
            /// </summary>
            [Variable(Direction.Output)]
            AccessRight
        }
        public struct Input { }
    }
}
