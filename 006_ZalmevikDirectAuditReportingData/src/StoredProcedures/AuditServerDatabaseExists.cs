/*
 * Stored procedure that reports whether the AuditServerDatabase table holds a row with the given
 * server and database pair. CheckVersion runs first. Build then assembles the IF EXISTS statement
 * from table, column and variable tokens, the Input struct supplies the parameter values, and the
 * Exists output variable is read back into the out parameter.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    public class AuditServerDatabaseExists : ReportingStoredProcedure<AuditServerDatabaseExists, AuditServerDatabaseExists.Input, AuditServerDatabaseExists.Output, AuditServerDatabaseExists.Variables>
    {
        [StoredProcedure(ExecuteBy = "reportingengine", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, string server, string database, out bool exists)
        {
            CheckVersion(clientVersion);
            // C# requires the out parameter to be assigned before it is passed by ref to GetValue.
            exists = false;
            // Both branches set Exists, so after the statement it holds 1 when a matching row
            // exists and 0 when none does, and is never left unset.
            string sql = Build(
                "IF EXISTS(SELECT 1 FROM", typeof(AuditServerDatabase),
                   "WHERE", AuditServerDatabase.Server, "=", Variables.Server,
                      "AND", AuditServerDatabase.Database, "=", Variables.Database, ")",
                   "SET", Variables.Exists, "=", "1",
                   "ELSE",
                   "SET", Variables.Exists, "=", "0");
            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(server, database)));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Exists, ref exists);
            }
        }

        public struct Input
        {
            
            /// <summary>
            /// InputMapping ties each field to a Variables member through that member's integer
            /// value.
            /// </summary>
            [InputMapping((int)Variables.Server)]
            public string Server;
            
            [InputMapping((int)Variables.Database)]
            public string Database;

            public Input(string server, string database)
            {
                Server = server;
                Database = database;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Exists, SqlDbType.Bit)]
            public bool Exists;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] Server,
            [Variable(Direction.Input)] Database,
            [Variable(Direction.Output)] Exists,
        }
    }
}
