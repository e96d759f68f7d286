using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure to query for available databases within a store
    /// </summary>
    public class AuditStoreDatabaseIdGet : ReportingStoredProcedure<AuditStoreDatabaseIdGet, AuditStoreDatabaseIdGet.Input, AuditStoreDatabaseIdGet.Output, AuditStoreDatabaseIdGet.Variables>
    {
        /// <summary>
        /// Encapsulated input variables of the stored procedure
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Name of SQL Server
            /// </summary>
            [InputMappingAttribute(0)]
            public String Server;

            /// <summary>
            /// Name of SQL Server database
            /// </summary>
            [InputMappingAttribute(1)]
            public String Database;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="server">Name of SQL Server</param>
            /// <param name="database">Name of SQL Server database</param>
            public Input(String server, String database)
            {
                Server = server;
                Database = database;
            }
        }

        /// <summary>
        /// Encapsulated output variables of the stored procedure
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// ID of audit database
            /// </summary>
            [OutputMappingAttribute(2, SqlDbType.Int)]
            public Int32 Id;
        }

        /// <summary>
        /// Variables of the stored procedure
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Name of SQL Server
            /// </summary>
            [Variable(Direction.Input)]
            Server,

            /// <summary>
            /// Name of SQL Server database
            /// </summary>
            [Variable(Direction.Input)]
            Database,

            /// <summary>
            /// ID of audit database
            /// </summary>
            [Variable(Direction.Output)]
            Id
        }

        /// <summary>
        /// Entry point of the stored procedure
        /// </summary>
        /// <param name="clientVersion">Client version</param>
        /// <param name="server">Name of SQL Server</param>
        /// <param name="database">Name of SQL Server database</param>
        /// <param name="id">ID of audit database</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(String clientVersion, String server, String database, out Int32 id)
        {
            // Require the versions to match exactly. Don't allow reporting 2.0 and 2.5 to use the same stored procedures.
            CheckVersion(clientVersion);

            // The out parameter must be assigned on every path. -1 is the value the caller gets if
            // GetValue leaves it untouched.
            id = -1;

            // The lookup is by the server and database name pair, not by GUID. If no row matches,
            // the variable is not assigned. If several rows match, a variable-assigning SELECT
            // keeps the value from the last row processed, and that order is not guaranteed.
            string selectCommand = Build(
                "SELECT", Variables.Id, "=", AuditStoreDatabase.Id,
                    "FROM", typeof(AuditStoreDatabase),
                    "WHERE", AuditStoreDatabase.Server, "=", Variables.Server,
                    "AND", AuditStoreDatabase.Database, "=", Variables.Database);

            using (SqlCommand selectDatabaseCommand = CreateCommand(selectCommand))
            {
                // Only the two inputs, at indices 0 and 1, come from Input. Id follows them at
                // index 2 in Output.
                selectDatabaseCommand.Parameters.AddRange(Parameters(new Input(server, database)));

                SqlContext.Pipe.ExecuteAndSend(selectDatabaseCommand);
                // Read the output variable after execution. It is passed by reference so that the
                // preset -1 can remain.
                selectDatabaseCommand.GetValue(Variables.Id, ref id);
            }
        }
    }
}
