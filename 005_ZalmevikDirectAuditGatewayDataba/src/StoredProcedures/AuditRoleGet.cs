/*
 * Looks up one audit role by id and returns its columns through out parameters, together with the
 * number of rows matched. The SELECT assigns each column into an output variable and records
 * @@ROWCOUNT. The command then runs through the SQL CLR pipe, and the column values are copied out
 * only when exactly one row matched. When the id does not exist, the caller gets count 0 with
 * empty strings, zeros and false. IsHidden, which the add procedure stores, is not returned here.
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
    public class AuditRoleGet : GatewayStoredProcedure<AuditRoleGet, AuditRoleGet.Input, AuditRoleGet.Output, AuditRoleGet.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int id,
            out string name,
            out string description,
            out string definition,
            out int accessRight,
            out bool isPredefined,
            out int parentAuditRoleId,
            out int count)
        {
            CheckVersion(clientVersion);

            // Every out parameter gets a default first, because C# requires assignment before
            // return and before passing by ref; these defaults are what the caller sees when no
            // row matches.
            count = 0;
            name = String.Empty;
            description = String.Empty;
            definition = String.Empty;
            accessRight = 0;
            isPredefined = false;
            parentAuditRoleId = 0;

            // A SELECT that assigns into variables leaves them untouched when no row matches, and
            // @@ROWCOUNT is then 0. The SET must directly follow the SELECT so it captures the
            // SELECT's count.
            string commandText =
                Build(
                    "SELECT",
                        List(
                            ToSql(Variables.Name, "=", AuditRole.Name),
                            ToSql(Variables.Description, "=", AuditRole.Description),
                            ToSql(Variables.Definition, "=", AuditRole.Definition),
                            ToSql(Variables.AccessRight, "=", AuditRole.AccessRight),
                            ToSql(Variables.IsPredefined, "=", AuditRole.IsPredefined),
                            ToSql(Variables.ParentAuditRoleId, "=", AuditRole.ParentAuditRoleId)),
                    "FROM", typeof(AuditRole),
                    "WHERE", AuditRole.Id, "=", Variables.Id,
                    "SET", Variables.Count, "=@@ROWCOUNT");

            using (SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(Parameters(new Input(id)));
                //
                // Execute query to retrieve record
                //
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // Only a count of exactly 1 is read back; with 0 the output variables hold no row
                // data, so the defaults set above are kept.
                if (count == 1)
                {
                    SqlHelper.GetValue(command, Variables.Name, ref name);
                    SqlHelper.GetValue(command, Variables.Description, ref description);
                    SqlHelper.GetValue(command, Variables.Definition, ref definition);
                    SqlHelper.GetValue(command, Variables.AccessRight, ref accessRight);
                    SqlHelper.GetValue(command, Variables.IsPredefined, ref isPredefined);
                    SqlHelper.GetValue(command, Variables.ParentAuditRoleId, ref parentAuditRoleId);
                }
            }
        }

        public struct Input
        {
            [InputMapping (0)]
            public int Id;

            public Input(int id)
            {
                this.Id = id;
            }
        }

        /// <summary>
        /// Id is the only input; members 1 to 7 are outputs, and their numbers match the
        /// OutputMapping indices in Output.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id = 0,
            [Variable(Direction.Output)]
            Name = 1,
            [Variable(Direction.Output)]
            Description = 2,
            [Variable(Direction.Output)]
            Definition = 3,
            [Variable(Direction.Output)]
            AccessRight = 4,
            [Variable(Direction.Output)]
            IsPredefined = 5,
            [Variable(Direction.Output)]
            ParentAuditRoleId = 6,
            [Variable(Direction.Output)]
            Count = 7
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.NVarChar, 128)]
            public string Name;
            [OutputMapping(2, SqlDbType.NVarChar, 255)]
            public string Description;
            /// <summary>
            /// Sizes follow SqlParameter conventions: Name is 128 characters, Description 255, and
            /// -1 for Definition means nvarchar(max).
            /// </summary>
            [OutputMapping(3, SqlDbType.NVarChar, -1)]
            public string Definition;
            [OutputMapping(4, SqlDbType.Int)]
            public int AccessRight;
            [OutputMapping(5, SqlDbType.Bit)]
            public bool IsPredefined;
            [OutputMapping(6, SqlDbType.Int)]
            public int ParentAuditRoleId;
            [OutputMapping(7, SqlDbType.Int)]
            public int Count;
        }
    }
}
