using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This class is used to remove a trustee from Audit Role.
    /// </summary>
    public class AuditRoleAssignmentRemove : GatewayStoredProcedure<AuditRoleAssignmentRemove, AuditRoleAssignmentRemove.Input, AuditRoleAssignmentRemove.Output, AuditRoleAssignmentRemove.Variables>
    {
        /// <summary>
        /// Remove a trustee from Audit Role.
        /// </summary>
        /// <param name="clientVersion">Version of the caller's data contract. If version of the caller is lower than database version.</param>
        /// <param name="roleId">Id of the Audit Role</param>
        /// <param name="trusteeSid">Trustee Sid will be removed from Audit Role</param>
        /// <param name="count">The number of rows that deleted from database table</param>
        [StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int roleId,
            byte[] trusteeSid,
            out int count)
        {
            CheckVersion(clientVersion);

            // Permission is checked before anything is deleted, so a refused call leaves both the
            // assignment and the account in place.
            if (!CanChangeAuditRoleMembership(roleId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditRoleAssignmentRemove stored procedure.");
            }

            // The match uses both role and SID, so only this role's assignment is removed and the
            // trustee keeps any others. Count is 0 when the trustee was not a member.
            string commandText = Build(
                "DELETE FROM", typeof(AuditRoleAssignment),
                "WHERE", AuditRoleAssignment.RoleId, "=", AuditRoleAssignmentRemove.Variables.RoleId,
                "AND", AuditRoleAssignment.TrusteeSid, "=", AuditRoleAssignmentRemove.Variables.TrusteeSid, ";",
                "SET", AuditRoleAssignmentRemove.Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(Parameters(new Input(roleId, trusteeSid)));

                SqlContext.Pipe.ExecuteAndSend(command);

                count = default(int);
                command.GetValue(AuditRoleAssignmentRemove.Variables.Count, ref count);
            }

            // Account removal runs after the delete and whatever Count turned out to be, so it is
            // attempted even when no row matched.
            Permission.RemoveUserAccounts(new byte[][] { trusteeSid });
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
            /// Trustee Sid will be removed from Audit Role
            /// </summary>
            [InputMapping(1)]
            public byte[] TrusteeSid;

            public Input(int roleId, byte[] trusteeSid)
            {
                RoleId = roleId;
                TrusteeSid = trusteeSid;
            }
        }

        /// <summary>
        /// This struct is used to define all of the output parameters.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The number of rows that deleted from database table
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// RoleId and TrusteeSid are 0 and 1 and Count is 2, matching the mappings in Input and
        /// Output.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            RoleId = 0,

            [Variable(Direction.Input)]
            TrusteeSid = 1,

            [Variable(Direction.Output)]
            Count = 2
        }
    }
}
