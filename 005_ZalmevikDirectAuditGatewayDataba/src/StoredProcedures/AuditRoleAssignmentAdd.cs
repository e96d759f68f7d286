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
    /// This class is used to assign a trustee to Audit Role.
    /// </summary>
    public class AuditRoleAssignmentAdd : GatewayStoredProcedure<AuditRoleAssignmentAdd, AuditRoleAssignmentAdd.Input, AuditRoleAssignmentAdd.Output, AuditRoleAssignmentAdd.Variables>
    {
        /// <summary>
        /// Assign a trustee to Audit Role.
        /// </summary>
        /// <param name="clientVersion">Version of the caller's data contract. If version of the caller is lower than database version.</param>
        /// <param name="roleId">Id of the Audit Role</param>
        /// <param name="trusteeSid">Trustee Sid will be added to Audit Role</param>
        /// <param name="trusteeType">Type of trustee (User or Group)</param>
        /// <param name="count">The number of rows that inserted into database table</param>
        [StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int roleId,
            byte[] trusteeSid,
            int trusteeType,
            out int count)
        {
            CheckVersion(clientVersion);

            // Membership rights are checked for the target role before the trustee is resolved or
            // an account is created, so a refused call leaves nothing behind.
            if (!CanChangeAuditRoleMembership(roleId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditRoleAssignmentAdd stored procedure.");
            }

            // The SID must resolve to an account name before anything is written. An empty result
            // stops the call with no account and no assignment row.
            string trusteeName = ResolveTrusteeName(new Input(roleId, trusteeSid, trusteeType), Variables.TrusteeSid);
            if (string.IsNullOrEmpty(trusteeName))
            {
                throw new ArgumentException("Cannot resolve trusteeSid to a Windows account");
            }

            // The database account is registered before the assignment row is inserted, so a
            // listed member always has an account. If the insert then fails, the account stays
            // registered.
            UserAccountsAdd.Process(new string[] { trusteeName });

            // The insert and the row-count read run in one batch, so Count is 1 on success. Adding
            // a trustee already in the role gives whatever the table's constraints allow.
            string commandText = Build("INSERT INTO", typeof(AuditRoleAssignment),
                                       "(", List(AuditRoleAssignment.RoleId, AuditRoleAssignment.TrusteeSid, AuditRoleAssignment.TrusteeType),
                                       ") VALUES (", List(AuditRoleAssignmentAdd.Variables.RoleId, AuditRoleAssignmentAdd.Variables.TrusteeSid, AuditRoleAssignmentAdd.Variables.TrusteeType), ");",
                                       "SET", AuditRoleAssignmentAdd.Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(Parameters(new Input(roleId, trusteeSid, trusteeType)));

                SqlContext.Pipe.ExecuteAndSend(command);

                // Count is reset first so the out parameter holds a defined value whatever the
                // read returns.
                count = default(int);
                command.GetValue(AuditRoleAssignmentAdd.Variables.Count, ref count);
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
            /// Trustee Sid will be added to Audit Role
            /// </summary>
            [InputMapping(1)]
            public byte[] TrusteeSid;

            /// <summary>
            /// Type of trustee (User or Group)
            /// </summary>
            [InputMapping(2)]
            public int TrusteeType;

            public Input(int roleId, byte[] trusteeSid, int trusteeType)
            {
                RoleId = roleId;
                TrusteeSid = trusteeSid;
                TrusteeType = trusteeType;
            }
        }

        /// <summary>
        /// This struct is used to define all of the output parameters.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The number of rows that inserted into database table
            /// </summary>
            [OutputMapping(3, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// These numbers pair with InputMapping 0 to 2 and OutputMapping 3, so changing one means
        /// changing the other.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            RoleId = 0,

            [Variable(Direction.Input)]
            TrusteeSid = 1,

            [Variable(Direction.Input)]
            TrusteeType = 2,

            [Variable(Direction.Output)]
            Count = 3
        }
    }
}
