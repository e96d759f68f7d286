/*
 * Inserts one audit role row from the caller's arguments and returns its new identity and the
 * affected row count. The client version check runs first and the permission gate second. Then the
 * INSERT text is built from AuditRole columns and the Variables enum, and the arguments are packed
 * into an Input that becomes the command parameters. The command runs through the SQL CLR pipe,
 * and the two results are read back from its output parameters, so Variables, Input and Output
 * must keep matching indices.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Transactions;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditRoleAddV2 : GatewayStoredProcedure<AuditRoleAddV2, AuditRoleAddV2.Input, AuditRoleAddV2.Output, AuditRoleAddV2.Variables>
    {
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
        public static void StoredProcedure(
            string clientVersion,
            string name,
            string description,
            string definition,
            int accessRight,
            bool isPredefined,
            int parentAuditRoleId,
            bool isHidden,
            out int id,
            out int count
            )
        {
            CheckVersion(clientVersion);

            //
            // Check if the current user has the permission to execute this stored procedure
            //
            if (!CanManageAuditRole)
            {
                //
                // Check if is adding a predefined audit role
                //
                if (!isPredefined || !CanManageAuditStoreList)
                {
                    // Reached when the caller lacks CanManageAuditRole and either the role is not
                    // predefined or CanManageAuditStoreList is missing. For example, a caller
                    // holding only the store-list right may add a role with isPredefined=true but
                    // not one with isPredefined=false.
                    RaiseUnauthorizedException("You have no permission to execute AuditRoleAdd stored procedure.");
                }
            }

            // Count is set first because @@ROWCOUNT is reset by each later statement, a SET
            // included; with the two SETs swapped, Count would reflect the Id assignment rather
            // than the INSERT. SCOPE_IDENTITY yields the identity generated in the current scope,
            // so inserts done by triggers do not change Id.
            string commandText =
                Build(
                    "INSERT INTO", typeof(AuditRole),
                        "(", List(AuditRole.Name, AuditRole.Description, AuditRole.Definition,
                            AuditRole.AccessRight, AuditRole.IsPredefined, AuditRole.ParentAuditRoleId, AuditRole.IsHidden),
                    ") VALUES (", List(Variables.Name, Variables.Description, Variables.Definition,
                            Variables.AccessRight, Variables.IsPredefined, Variables.ParentAuditRoleId, Variables.IsHidden), ")",
                    "SET", Variables.Count, "=@@ROWCOUNT",
                    "SET", Variables.Id, "=SCOPE_IDENTITY()");

            using (SqlCommand command = CreateCommand(commandText))
            {
                // Only the three string inputs are tied to their AuditRole columns through
                // DefineReferenceTableColumn; the int and bool inputs rely on the Input mapping
                // alone.
                command.Parameters.AddRange(
                    Parameters(
                        new Input(name, description, definition, accessRight, isPredefined, parentAuditRoleId, isHidden))
                    .DefineReferenceTableColumn(Variables.Name, AuditRole.Name)
                    .DefineReferenceTableColumn(Variables.Description, AuditRole.Description)
                    .DefineReferenceTableColumn(Variables.Definition, AuditRole.Definition)
                );

                SqlContext.Pipe.ExecuteAndSend(command);

                // Out parameters must be definitely assigned before they are passed by ref to
                // GetValue, so both start at 0.
                count = 0;
                id = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
                SqlHelper.GetValue(command, Variables.Id, ref id);
            }
        }


        //
        // Input arguments
        //
        public struct Input
        {
            /// <summary>
            /// Each InputMapping index equals the value of the Variables member of the same name,
            /// from Name 0 through IsHidden 6; change both sides together.
            /// </summary>
            [InputMapping (0)]
            public string Name;
            [InputMapping (1)]
            public string Description;
            [InputMapping (2)]
            public string Definition;
            [InputMapping (3)]
            public int AccessRight;
            [InputMapping (4)]
            public bool IsPredefined;
            [InputMapping (5)]
            public int ParentAuditRoleId;
            [InputMapping (6)]
            public bool IsHidden;

            public Input(
                string name,
                string description,
                string definition,
                int accessRight,
                bool isPredefined,
                int parentAuditRoleId,
                bool isHidden)
            {
                this.Name = name;
                this.Description = description;
                this.Definition = definition;
                this.AccessRight = accessRight;
                this.IsPredefined = isPredefined;
                this.ParentAuditRoleId = parentAuditRoleId;
                this.IsHidden = isHidden;
            }
        }

        /// <summary>
        /// Members 0 to 6 feed the INSERT and 7 to 8 come back to the caller; these numbers are the
        /// indices used by InputMapping and OutputMapping.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Name = 0,
            [Variable(Direction.Input)]
            Description = 1,
            [Variable(Direction.Input)]
            Definition = 2,
            [Variable(Direction.Input)]
            AccessRight = 3,
            [Variable(Direction.Input)]
            IsPredefined = 4,
            [Variable(Direction.Input)]
            ParentAuditRoleId = 5,
            [Variable(Direction.Input)]
            IsHidden = 6,
            [Variable(Direction.Output)]
            Id = 7,
            [Variable(Direction.Output)]
            Count = 8
        }

        public struct Output
        {
            [OutputMapping(7, SqlDbType.Int)]
            public int Id;
            [OutputMapping(8, SqlDbType.Int)]
            public int Count;
        }
    }
}
