/*
 * Adds a ManagementDatabase row for a Guid, server and database, and returns the new row's
 * identity and the number of rows inserted. The client version and the
 * CanManageManagementDatabaseList right are checked first. One INSERT batch is then built from the
 * ManagementDatabase columns and the Variables enum and run through the SQL CLR pipe. The output
 * variables are read back from the command. The installation's last-update mark is set only when a
 * row was written, and nothing checks whether the server and database pair already exists.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    // This has been deprecated
    [Obsolete]
    public class ManagementDatabaseAdd : GatewayStoredProcedure<ManagementDatabaseAdd, ManagementDatabaseAdd.Input, ManagementDatabaseAdd.Output, ManagementDatabaseAdd.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            Guid guid,
            string server,
            string database,
            out int id,
            out int count)
        {
            CheckVersion(clientVersion);

            //
            // administrator only can call it.
            //
            if (!CanManageManagementDatabaseList)
            {
                RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseAdd stored procedure.");
            }

            // id keeps -1 and count keeps 0 unless the batch reports an inserted row, because Id
            // is read back only when count is positive.
            id = -1;
            count = 0;
            // @formatter:off
            string SQL = StoredProcedure<ManagementDatabaseAdd, Input, Output, Variables>.Build(
                "INSERT INTO", 
                typeof(ManagementDatabase), "(", 
                List(
                    ManagementDatabase.Guid,
                    ManagementDatabase.Server,
                    ManagementDatabase.Database),
                ")",
                "VALUES", "(", 
                List(Variables.Guid,
                    Variables.Server,
                    Variables.Database),
                ")",
                "SET", Variables.Count, "=@@ROWCOUNT",
                "SET", Variables.Id, "=SCOPE_IDENTITY()");
            // @formatter:on

            using (SqlCommand command = CreateCommand(SQL))
            {
                // Only Server and Database are passed through DefineReferenceTableColumn with
                // their ManagementDatabase columns; Guid goes in from Input without that step.
                command.Parameters.AddRange(Parameters(new Input(guid, server, database)).
                    DefineReferenceTableColumn(Variables.Server, ManagementDatabase.Server).
                    DefineReferenceTableColumn(Variables.Database, ManagementDatabase.Database));
                SqlContext.Pipe.ExecuteAndSend(command);
                // In the batch, Count is set right after the INSERT because @@ROWCOUNT reflects
                // only the most recent statement. SCOPE_IDENTITY then gives the identity created
                // in this scope.
                SqlHelper.GetValue(command, Variables.Count, ref count);
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Id, ref id);
                }
            }

            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }

        /// <summary>
        /// Indices 0 to 2 follow guid, server and database, which are the procedure parameters
        /// after clientVersion. Output continues at 3 and 4 for id and count.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public Guid Guid;
            [InputMapping(1)]
            public string Server;
            [InputMapping(2)]
            public string Database;
            
            public Input(Guid guid, string server, string database)
            {
                Guid = guid;
                Server = server;
                Database = database;
            }
        }

        public struct Output
        {
            [OutputMapping(3, SqlDbType.Int)]
            public int Id;
            [OutputMapping(4, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Guid,
            [Variable(Direction.Input)]
            Server,
            [Variable(Direction.Input)]
            Database,
            [Variable(Direction.Output)]
            Id,
            [Variable(Direction.Output)]
            Count
        }
    }
}
