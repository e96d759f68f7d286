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
    /// This class is used to update existing Audit Role.
    /// </summary>
    public class AuditRoleUpdate : GatewayStoredProcedure<AuditRoleUpdate, AuditRoleUpdate.Input, AuditRoleUpdate.Output, AuditRoleUpdate.Variables>
    {
        /// <summary>
        /// Update a record in AuditRole table with the specified values.
        /// </summary>
        /// <param name="clientVersion">Version of the caller's data contract. If version of the caller is lower than database version.</param>
        /// <param name="id">Id of the role to update</param>
        /// <param name="name">Name of the role</param>
        /// <param name="description">Description of the role</param>
        /// <param name="definition">Definition of the role</param>
        /// <param name="accessRight">Access rights of the role</param>
        /// <param name="parentAuditRoleId">Audit Role which is role parent</param>
        /// <param name="count">The number of rows that updated</param>
        [StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int id,
            string name,
            string description,
            string definition,
            int accessRight,
            int parentAuditRoleId,
            out int count)
        {
            // The version check runs before anything else, so an out-of-date caller is turned away
            // before permission is checked or any row is touched.
            CheckVersion(clientVersion);

            // Permission is checked against the id of the role being changed; a caller allowed on
            // one role cannot redefine another by passing a different name.
            if (!CanChangeAuditRoleDefinition(id))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditRoleUpdate stored procedure.");
            }

            // All five columns are overwritten together, so a caller must send every current
            // value, not just the ones it means to change. The row count is captured right after
            // the update, in the same batch, so that it reflects this statement and no other.
            string commandText = Build(
                "UPDATE", typeof(Tables.AuditRole),
                "SET", List(ToSql(Tables.AuditRole.Name, "=", AuditRoleUpdate.Variables.Name),
                            ToSql(Tables.AuditRole.Description, "=", AuditRoleUpdate.Variables.Description),
                            ToSql(Tables.AuditRole.Definition, "=", AuditRoleUpdate.Variables.Definition),
                            ToSql(Tables.AuditRole.AccessRight, "=", AuditRoleUpdate.Variables.AccessRight),
                            ToSql(Tables.AuditRole.ParentAuditRoleId, "=", AuditRoleUpdate.Variables.ParentAuditRoleId)),
                "WHERE", Tables.AuditRole.Id, "=", AuditRoleUpdate.Variables.Id,
                "SET", AuditRoleUpdate.Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand command = CreateCommand(commandText))
            {
                // Name, Description and Definition take their parameter type and size from the
                // AuditRole columns, so text that is too long for a column is handled the way that
                // column defines.
                command.Parameters.AddRange(Parameters(new AuditRoleUpdate.Input(id, name, description, definition, accessRight, parentAuditRoleId))
                                                .DefineReferenceTableColumn(AuditRoleUpdate.Variables.Name, Tables.AuditRole.Name)
                                                .DefineReferenceTableColumn(AuditRoleUpdate.Variables.Description, Tables.AuditRole.Description)
                                                .DefineReferenceTableColumn(AuditRoleUpdate.Variables.Definition, Tables.AuditRole.Definition));

                SqlContext.Pipe.ExecuteAndSend(command);

                // Count is set before the read so that the out parameter always has a value, even
                // if the command leaves the variable empty. An id that matches no row gives 0, not
                // an error.
                count = default(int);
                command.GetValue(AuditRoleUpdate.Variables.Count, ref count);
            }
        }

        /// <summary>
        /// This struct is used to define all of the input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Id of the role to update
            /// </summary>
            [InputMapping(0)]
            public int Id;

            /// <summary>
            /// Role name
            /// </summary>
            [InputMapping(1)]
            public string Name;

            /// <summary>
            /// Role description
            /// </summary>
            [InputMapping(2)]
            public string Description;

            /// <summary>
            /// Role definition
            /// </summary>
            [InputMapping(3)]
            public string Definition;

            /// <summary>
            /// Which access rights does the Audit Role will have
            /// </summary>
            [InputMapping(4)]
            public int AccessRight;

            /// <summary>
            /// Audit Role which is role parent
            /// </summary>
            [InputMapping(5)]
            public int ParentAuditRoleId;

            public Input(int id, string name, string description, string definition, int accessRight, int parentAuditRoleId)
            {
                Id = id;
                Name = name;
                Description = description;
                Definition = definition;
                AccessRight = accessRight;
                ParentAuditRoleId = parentAuditRoleId;
            }
        }

        /// <summary>
        /// This struct is used to define all of the output parameters.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The number of rows that updated
            /// </summary>
            [OutputMapping(6, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// The numbers here must match the InputMapping and OutputMapping indexes above: Id through
        /// ParentAuditRoleId are 0 to 5 and Count is 6.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id = 0,

            [Variable(Direction.Input)]
            Name = 1,

            [Variable(Direction.Input)]
            Description = 2,

            [Variable(Direction.Input)]
            Definition = 3,

            [Variable(Direction.Input)]
            AccessRight = 4,

            [Variable(Direction.Input)]
            ParentAuditRoleId = 5,

            [Variable(Direction.Output)]
            Count = 6
        }
    }
}
