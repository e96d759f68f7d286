/*
 * Deletes the audit role with the given id and reports how many rows were removed. The permission
 * gate requires CanManageAuditRole, with no predefined-role exception as on the add path. The
 * DELETE then runs through the SQL CLR pipe, and @@ROWCOUNT comes back as count, which is 0 when
 * no role has that id.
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
    public class AuditRoleRemove : GatewayStoredProcedure<AuditRoleRemove, AuditRoleRemove.Input, AuditRoleRemove.Output, AuditRoleRemove.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int id,
            out int count
            )
        {
            CheckVersion(clientVersion);

            //
            // Check if the current user has the permission to execute this stored procedure
            //
            if (!CanManageAuditRole)
            {
                RaiseUnauthorizedException("You have no permission to execute AuditRoleRemove stored procedure.");
            }

            // @@ROWCOUNT is captured in the same batch directly after the DELETE, before another
            // statement can reset it.
            string commandText =
                Build(
                    "DELETE FROM", typeof(AuditRole),
                    "WHERE", AuditRole.Id, "=", Variables.Id,
                    "SET", Variables.Count, "=@@ROWCOUNT");

            //
            // Create a command
            //
            using (SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(Parameters(new Input(id)));
                //
                // This will open the SqlConnection and execute the command and send the results to the pipe.
                //
                SqlContext.Pipe.ExecuteAndSend(command);
                // count must be definitely assigned before it can be passed by ref to GetValue.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }


        //
        // Declare those input arguments by input mapping
        //
        public struct Input
        {
            [InputMapping (0)]
            public int Id;

            public Input(int id)
            {
                this.Id = id;
            }
        }


        public enum Variables
        {
            /// <summary>
            /// Id 0 matches InputMapping(0), and Count 1 matches OutputMapping(1).
            /// </summary>
            [Variable(Direction.Input)]
            Id = 0,
            [Variable(Direction.Output)]
            Count = 1
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }
    }
}
