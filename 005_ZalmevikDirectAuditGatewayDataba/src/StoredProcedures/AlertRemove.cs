/*
 * Deletes the Alert row with a given Id and reports through count how many rows were removed. It
 * checks the client version and CanManageAlerts, then builds a DELETE followed by a SET that
 * captures @@ROWCOUNT. It binds the Id as the only input and runs the batch through the SQL
 * context pipe.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System;
using System.Data;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AlertRemove : GatewayStoredProcedure<AlertRemove, AlertRemove.Input, AlertRemove.Output, AlertRemove.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int id,
            out int count)
        {
            CheckVersion(clientVersion);
            if (!CanManageAlerts)
            {
                RaiseUnauthorizedException("You have no permission to execute AlertRemove stored procedure.");
            }
            // @@ROWCOUNT is captured directly after the DELETE, so count is 0 when no row has that
            // Id and otherwise equals the number of rows deleted.
            string sql = Build("DELETE FROM", typeof(Tables.Alert),
                        "WHERE", Tables.Alert.Id, "=", Variables.Id, 
                "SET", Variables.Count, "=@@ROWCOUNT");
            using (SqlCommand cmd = CreateCommand(sql))
            {
                cmd.Parameters.AddRange(Parameters(new Input { Id = id }));
                Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(cmd);

                // count must be assigned before it can be passed by ref to GetValue.
                count = 0;
                SqlHelper.GetValue<int>(cmd, Variables.Count, ref count);
            }
        }

        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Id,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Count,
        }
        public struct Input
        {
            [InputMapping(0)]
            public int Id;

            public Input(int id)
            {
                Id = id;
            }
        }
        public struct Output
        {
            [OutputMapping(1, System.Data.SqlDbType.Int)]
            public int Count;
        }
    }
}
