namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using Tables;

    /// <summary>
    /// Returns the application management database with the given ID that is associated with the vault database from
    /// which this stored procedure was invoked.
    /// </summary>
    [Obsolete]
    public class ManagementDatabaseGetById : GatewayStoredProcedure<ManagementDatabaseGetById, ManagementDatabaseGetById.Input, ManagementDatabaseGetById.Output, ManagementDatabaseGetById.Variables>
    {
        /// <summary>
        /// Input parameters
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The index 0 places the ID first; the output mappings in this class start at 1 to
            /// follow it.
            /// </summary>
            [InputMapping(0)]
            public Int32 Id;

            /// <summary>
            /// The constructor is needed so Parameters can be built from the ID alone.
            /// </summary>
            public Input(int id)
            {
                this.Id = id;
        }
            }

        /// <summary>
        /// Output results.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Holds the Guid of this application management database
            /// </summary>
            [OutputMapping(1, SqlDbType.UniqueIdentifier)]
            public Guid Guid;

            /// <summary>
            /// Holds the name of the SQL server that hosts the application management database.
            /// </summary>
            [OutputMapping(2, SqlDbType.NVarChar, 255)]
            public string Server;

            /// <summary>
            /// Holds the name of the SQL server database.
            /// </summary>
            [OutputMapping(3, SqlDbType.NVarChar, 255)]
            public string Database;

            [OutputMapping(4, SqlDbType.Int)]
            public Int32 Count;
        }

        /// <summary>
        /// The variables that will be used within the Transact SQL Stored Procedure that is written for this .NET
        /// stored procedure.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,

            [Variable(Direction.Output)]
            Guid,

            [Variable(Direction.Output)]
            Server,

            [Variable(Direction.Output)]
            Database,

            [Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// The .NET stored procedure entry point for getting the SQL Server instance name and database name that are
        /// associated with an Application Management's management database given its unique ID.
        /// Deprecated; use ManagementDatabaseGetByIdV1 instead
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int id,
            out Guid guid,
            out string server,
            out string database,
            out int count)
        {
            // check client version compatibility
            CheckVersion(clientVersion);

            // Out parameters are assigned before any SQL runs, so a missing ID returns zero,
            // Guid.Empty and empty strings instead of unassigned values.
            count = 0;
            guid = Guid.Empty;
            server = String.Empty;
            database = String.Empty;

            // SET must come straight after the SELECT so that @@ROWCOUNT still counts the matched
            // rows; putting any statement between them would reset it.
            string sqlText = Build(
                "SELECT",
                    List(
                        ToSql(Variables.Guid, "=", ManagementDatabase.Guid),
                        ToSql(Variables.Server, "=", ManagementDatabase.Server),
                        ToSql(Variables.Database, "=", ManagementDatabase.Database)),
                   "FROM", typeof(ManagementDatabase),
                   "WHERE", ManagementDatabase.Id, "=", Variables.Id,
                   "SET", Variables.Count, "=@@ROWCOUNT");

            // return the SqlCommand object containing the T-SQL text for the stored procedure and the database
            // connection; and we can extend this later to support detecting whether or not we're operating in unit
            // testing
            using (SqlCommand command = CreateCommand(sqlText))
            {
                command.Parameters.AddRange(Parameters(new Input(id)));

                // execute the SQL query
                SqlContext.Pipe.ExecuteAndSend(command);

                // Count is read first; when it is 0 the other output variables were never assigned
                // by SQL and would come back as NULL.
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // When the ID matches nothing, the empty defaults set above are returned.
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Guid, ref guid);
                    SqlHelper.GetValue(command, Variables.Server, ref server);
                    SqlHelper.GetValue(command, Variables.Database, ref database);
                }
            }
        }
    }
}
