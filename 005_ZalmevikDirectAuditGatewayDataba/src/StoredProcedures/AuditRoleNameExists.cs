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
    /// This class is used to check whether an Audit Role with specified name exists or not.
    /// </summary>
    public class AuditRoleNameExists : GatewayStoredProcedure<AuditRoleNameExists, AuditRoleNameExists.Input, AuditRoleNameExists.Output, AuditRoleNameExists.Variables>
    {
        /// <summary>
        /// Check whether an Audit Role with specified name exists or not.
        /// </summary>
        /// <param name="clientVersion">Version of the caller's data contract. If version of the caller is lower than database version.</param>
        /// <param name="name">The name of Audit Role</param>
        /// <param name="exists">Return true if the specified Audit Role exists</param>
        [StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string name,
            out bool exists)
        {
            CheckVersion(clientVersion);

            // Only Exists is set, to 1 or 0, so the caller gets a flag and never a name or row.
            // The comparison follows the column's collation, so names that differ only in ways the
            // collation ignores count as taken.
            string commandText = Build(
                "IF EXISTS(SELECT", AuditRole.Name,
                "FROM", typeof(Tables.AuditRole),
                "WHERE", AuditRole.Name, "=", AuditRoleNameExists.Variables.Name,
                ")",
                "SET", AuditRoleNameExists.Variables.Exists, "=", "1",
                "ELSE",
                "SET", AuditRoleNameExists.Variables.Exists, "=", "0");

            using (SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(Parameters(new Input(name)));

                SqlContext.Pipe.ExecuteAndSend(command);

                // Exists starts as false, so an unread variable is reported as the name being
                // free.
                exists = false;
                command.GetValue(Variables.Exists, ref exists);
            }
        }

        /// <summary>
        /// This struct is used to define all of the input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The name of Audit Role
            /// </summary>
            [InputMapping(0)]
            public string Name;

            public Input(string name)
            {
                Name = name;
            }
        }

        /// <summary>
        /// This struct is used to define all of the output parameters.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Return true if the specified Audit Role exists
            /// </summary>
            [OutputMapping(1, SqlDbType.Bit)]
            public bool Exists;
        }

        /// <summary>
        /// Name is 0 and Exists is 1, which matches InputMapping(0) and OutputMapping(1).
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Name = 0,

            [Variable(Direction.Output)]
            Exists = 1
        }
    }
}
