/*
 * Reports whether the audit store database table holds a row with a given server and database
 * name. The procedure checks the client version, builds an IF EXISTS batch that sets the Exists
 * variable to 1 or 0, binds the two inputs as parameters, runs the batch through the context pipe,
 * and then reads Exists back into the out argument. Server and Database are input positions 0 and
 * 1, and Exists is output position 2.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Transactions;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseExists : GatewayStoredProcedure<AuditStoreDatabaseExists, AuditStoreDatabaseExists.Input, AuditStoreDatabaseExists.Output, AuditStoreDatabaseExists.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            Server,

            [Variable(Direction.Input)]
            Database,

            [Variable(Direction.Output)]
            Exists
        }

        public struct Input
        {
            [InputMapping(0)]
            public string Server;

            [InputMapping(1)]
            public string Database;

            public Input(string server, string database)
            {
                Server = server;
                Database = database;
            }
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.Bit)]
            public bool Exists;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string server, string database, out bool exists)
        {
            CheckVersion(clientVersion);

            // Both columns must match. With inputs SRV1 and AuditDb, a row holding SRV1 and
            // OtherDb leaves Exists at 0.
            string sql = Build(
                    "IF EXISTS(SELECT 1 FROM",
                    typeof(AuditStoreDatabase),
                    "WHERE",
                            AuditStoreDatabase.Server,
                    "=",
                            Variables.Server,
                    "AND",
                            AuditStoreDatabase.Database,
                    "=",
                            Variables.Database,
                    ")",
                    "SET",
                            Variables.Exists,
                    "=",
                    "1",
                    "ELSE",
                    "SET",
                            Variables.Exists,
                     "=",
                     "0");

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(server, database)));
                SqlContext.Pipe.ExecuteAndSend(command);

                // Passing exists by ref requires it to be assigned first, which also gives the out
                // argument a value on every path.
                exists = false;
                command.GetValue<bool>(Variables.Exists, ref exists);
            }
        }
    }
}
