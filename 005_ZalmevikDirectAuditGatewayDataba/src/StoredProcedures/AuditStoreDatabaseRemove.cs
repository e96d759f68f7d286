/*
 * Deletes one AuditStoreDatabase row by Id and returns the number of rows removed. After the
 * version and permission checks, the row's connection string is fetched and the DELETE runs. The
 * connection pool for that string is then cleared. The installation timestamp is updated only if a
 * row was deleted.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseRemove : GatewayStoredProcedure<AuditStoreDatabaseRemove, AuditStoreDatabaseRemove.Input, AuditStoreDatabaseRemove.Output, AuditStoreDatabaseRemove.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,

            [Variable(Direction.Output)]
            Count
        }

        public struct Input
        {
            [InputMapping((int) Variables.Id)]
            public int Id;

            public Input(int id)
            {
                Id = id;
            }
        }

        public struct Output
        {
            [OutputMapping((int) Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int id, out int count)
        {
            CheckVersion(clientVersion);

            if (!CanRemoveAuditStoreDatabase(id))
            {
                RaiseUnauthorizedException(
                    "You have no permission to execute AuditStoreDatabaseRemove stored procedure.");
            }

            // The string is fetched before the DELETE runs, while the row for this Id is still in
            // the table.
            string connectionString = GetAuditStoreDatabaseConnectionString(id);

            String sql = Build(
                "DELETE FROM", typeof (AuditStoreDatabase),
                "WHERE", AuditStoreDatabase.Id, "=", Variables.Id,
                "SET", Variables.Count, "=@@ROWCOUNT"
                );

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(id)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Count is zeroed before being read back; for an unknown Id, @@ROWCOUNT after the
                // DELETE is 0.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }

            // The pool is cleared whether or not a row was deleted, using the string captured
            // before the delete.
            ClearConnectionPool(connectionString);

            // As in the add procedure, the timestamp changes only when a row was actually removed.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }
    }
}
