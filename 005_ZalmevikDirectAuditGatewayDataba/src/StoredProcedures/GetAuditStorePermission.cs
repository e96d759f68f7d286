using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Permissions;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure returns the caller's permission to an audit store
    /// </summary>
    public class GetAuditStorePermission :
        GatewayStoredProcedure<
            GetAuditStorePermission,
            GetAuditStorePermission.Input,
            GetAuditStorePermission.Output,
            GetAuditStorePermission.Variables
        >
    {
        /// <summary>
        /// Returns the caller's permission to an audit store
        /// </summary>
        /// <param name="clientVersion">The TSQL string representing the client's version number.  The format is "A.B" or "Major.Minor"</param>
        /// <param name="auditStoreId">the ID of the audit store</param>
        /// <param name="accessRight">The access right of the caller</param>
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int auditStoreId,
            out int accessRight
        )
        {
            // Reject unsupported client versions before any query is built or run.
            CheckVersion(clientVersion);

            // The starting value is embedded in the SET statement below, so it must be assigned
            // before Build is called. It is 0 when the store has no row for any of the caller's
            // SIDs.
            accessRight = 0;

            // Only rows for this audit store count. Within them, every row whose trustee SID is in
            // the caller's login token is OR-ed in. For example, a user row of 1 and a group row
            // of 2 give 3.
            string procedure = Build(
                "SET", Variables.AccessRight, "=", accessRight,
                "SELECT",
                    Variables.AccessRight, "=", Variables.AccessRight, "|", AuditStorePermission.AccessRight,
                "FROM", typeof(AuditStorePermission),
                "WHERE",
                    AuditStorePermission.AuditStoreId, "=", Variables.AuditStoreId,
                    "AND",
                    AuditStorePermission.TrusteeSid, "IN (", LoginToken, ")"
            );

            using (SqlCommand command = CreateCommand(procedure))
            {
                // Supplies the store ID as the input variable. It maps to input position 0, which
                // is why AccessRight maps to output position 1.
                command.Parameters.AddRange(Parameters(new Input(auditStoreId)));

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
            /// the ID of the audit store
            /// </summary>
            [InputMapping(0)]
            public int AuditStoreId;

            /// <summary>
            /// to initialize the input variables
            /// </summary>
            /// <param name="auditStoreId">the ID of the audit store</param>
            public Input(int auditStoreId)
            {
                // The only input field. Its position must stay in step with the Variables enum
                // order.
                AuditStoreId = auditStoreId;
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
            /// An input variable that is mapped to the first input parameter (@AuditStoreId)
            /// </summary>
            [Variable(Direction.Input)]
            AuditStoreId,

            /// <summary>
            /// An output variable that is mapped to the return value
            /// </summary>
            [Variable(Direction.Output)]
            AccessRight
        }
    }
}
