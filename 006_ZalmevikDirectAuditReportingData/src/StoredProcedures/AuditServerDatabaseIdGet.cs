/*
 * Stored procedure that looks up the Id of the AuditServerDatabase row for a given server and
 * database. It follows the same steps as AuditServerDatabaseExists: a version check, a statement
 * built from tokens and parameters filled from Input. The Id output variable is then copied into
 * the out parameter.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    public class AuditServerDatabaseIdGet : ReportingStoredProcedure<AuditServerDatabaseIdGet, AuditServerDatabaseIdGet.Input, AuditServerDatabaseIdGet.Output, AuditServerDatabaseIdGet.Variables>
    {
        [StoredProcedure(ExecuteBy = "reportingengine", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, string server, string database, out int id)
        {
            CheckVersion(clientVersion);
            // -1 makes the out parameter definitely assigned before it is passed by ref, and it is
            // the value the method starts from.
            id = -1;
            // The SELECT assigns to a variable instead of returning rows; if several rows match,
            // T-SQL leaves the variable holding the value from the last row processed.
            string sql = Build(
                "SELECT", Variables.Id, "=", AuditServerDatabase.Id,
                "FROM", typeof(AuditServerDatabase),
                "WHERE", AuditServerDatabase.Server, "=", Variables.Server,
                       "AND", AuditServerDatabase.Database, "=", Variables.Database);
            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(server, database)));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Id, ref id);
            }
        }

        public struct Input
        {
            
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
            [OutputMapping((int)Variables.Id, SqlDbType.Int)]
            public int Id;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] Server,
            [Variable(Direction.Input)] Database,
            [Variable(Direction.Output)] Id
        }
    }
}
