using System;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This procedure checks to see if the named audit store exists on
    /// the specified server.
    /// </summary>
    [Obsolete]
    public class DatabaseExists :
        GatewayStoredProcedure<DatabaseExists, DatabaseExists.Input, DatabaseExists.Output,
        DatabaseExists.Variables>
    {
        /// <summary>
        /// This is the actual stored procedure which allows the gateway to determine if the databse exists.
        /// <p>
        /// All usage checking, logging, and exception handling is wrapped around this in the case where this is a
        /// remote procedure call. In the case where it is being called directly in T-SQL then we won't have the wrappers
        /// implicit in remoting where all these exceptions are caught.
        /// </p>
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string server, string database, out bool exists)
        {
            CheckVersion(clientVersion);
            // exists stays false unless a non-empty name comes back from the query below.
            exists = false;
            try
            {
                // Only the server is passed, because sys.databases lists every database on the
                // server whatever the connection's current database is.
                string connectionString = GetAuditStoreDatabaseConnectionString(server);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // Make a query against sys.databases as that is the best way to see of the database exists.
                    using (
                        SqlCommand cmd =
                            CreateCommand(
                                connection, "SELECT sys.databases.name FROM sys.databases WHERE sys.databases.name = @dbname")
                    )
                    {
                        // The name is bound as a parameter rather than pasted into the query text.
                        // A null database leaves the parameter value null, which is not sent, so
                        // the query fails with a SqlException that is handled below.
                        cmd.Parameters.AddWithValue("@dbname", database);
                        // ExecuteScalar returns null when no row matches. The as-cast also turns
                        // DBNull into null, so a missing database gives name == null.
                        string name = cmd.ExecuteScalar() as string;
                        SqlTrace.Trace(connection, "DatabaseExists name: {0}", name);
                        if (!string.IsNullOrEmpty(name))
                        {
                            exists = true;
                        }
                    }
                }

            }
            catch (SqlException x)
            {
                // Only SqlException is handled; any other exception type passes through unchanged.
                RaiseError(x);
            }
        }

        /// <summary>
        /// Input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// SQL Server name.
            /// </summary>
            [InputMapping((int)Variables.ServerName)]
            public string ServerName;

            /// <summary>
            /// Database name.
            /// </summary>
            [InputMapping((int)Variables.DatabaseName)]
            public string DatabaseName;

            /// <summary>
            /// Constructor for Input.
            /// </summary>
            public Input(string server, string database)
            {
                // Every field of the struct must be assigned here, so a new Input field needs a
                // line as well.
                ServerName = server;
                DatabaseName = database;
            }
        }
        /// <summary>
        /// Output parameters.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// True if the database exists.
            /// </summary>
            [OutputMapping((int)Variables.Exists, System.Data.SqlDbType.Bit)]
            public bool Exists;
        }

        /// <summary>
        /// Variable enumerator.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// SQL Server name.
            /// </summary>
            [Variable(Direction.Input)]
            ServerName,
            /// <summary>
            /// Database name.
            /// </summary>
            [Variable(Direction.Input)]
            DatabaseName,

            /// <summary>
            /// Exists.
            /// </summary>
            [Variable(Direction.Output)]
            Exists,
        }
    }
}
