using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This class is used to list members of Audit Role.
    /// </summary>
    public class AuditRoleAssignmentList : GatewayStoredProcedure<AuditRoleAssignmentList, AuditRoleAssignmentList.Input, AuditRoleAssignmentList.Output, AuditRoleAssignmentList.Variables>
    {
        /// <summary>
        /// List members of Audit Role.
        /// </summary>
        /// <param name="clientVersion">Version of the caller's data contract. If version of the caller is lower than database version.</param>
        /// <param name="roleId">Id of the Audit Role</param>
        [StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int roleId)
        {
            CheckVersion(clientVersion);

            // Rows go back to the caller as a result set, with no output parameter. A role with no
            // members, or an unknown role id, gives an empty set rather than an error.
            string commandText = Build(
                "SELECT", List(AuditRoleAssignment.TrusteeSid, AuditRoleAssignment.TrusteeType),
                "FROM", typeof(AuditRoleAssignment),
                "WHERE", AuditRoleAssignment.RoleId, "=", AuditRoleAssignmentList.Variables.RoleId);

            using (SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(Parameters(new Input(roleId)));

                // No permission check comes before this, so any caller who passes the version
                // check can list a role's members.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        /// This struct is used to define all of the input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Id of the Audit Role
            /// </summary>
            [InputMapping(0)]
            public int RoleId;

            /// <summary>
            /// The constructor takes only the role id, which is the single input mapped at index 0.
            /// </summary>
            public Input(int roleId)
            {
                RoleId = roleId;
            }
        }

        /// <summary>
        /// This struct is used to define all of the output parameters.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Trustee of an Audit Role
            /// </summary>
            [ColumnMapping(typeof(AuditRoleAssignment), 1)]
            public byte[] TrusteeSid;

            /// <summary>
            /// Type of trustee (User or Group)
            /// </summary>
            [ColumnMapping(typeof(AuditRoleAssignment), 2)]
            public int TrusteeType;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            RoleId = 0
        }
    }
}
