using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Set audit database guid.
    /// </summary>
    [Obsolete("19.83.0.0")]
    public partial class AuditStoreDatabaseGuidSet :
        GatewayStoredProcedure<AuditStoreDatabaseGuidSet, AuditStoreDatabaseGuidSet.Input,
        AuditStoreDatabaseGuidSet.Output, AuditStoreDatabaseGuidSet.Variables>
    {
        /// <summary>
        /// This is the actual stored procedure.
        /// All usage checking, logging, and exception handling is wrapped around this in the case where this is a
        /// remote procedure call. In the case where it is being called directly in T-SQL then we won't have the wrappers
        /// implicit in remoting where all these exceptions are caught.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string server, string database, Guid guid)
        {
            // This call sits outside the try, so whatever it throws is not routed through
            // RaiseError. It also runs before any connection to the audit store is opened.
            CheckVersion(clientVersion);
            try
            {
                // Retrieve a connection string for the audit store database.
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database);

                // Connect to the audit database and execute the stored procedure
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand cmd = CreateCommand(connection, "DatabaseGuidSet", true))
                    {
                        SqlParameter parameter = new SqlParameter("@Guid", SqlDbType.UniqueIdentifier);
                        parameter.Direction = ParameterDirection.Input;
                        // Guid is a value type, so this never sends NULL. Guid.Empty goes to the
                        // server as an ordinary uniqueidentifier value.
                        parameter.Value = guid;
                        cmd.Parameters.Add(parameter);

                        // Nothing is read back, which matches the empty Output struct.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException x)
            {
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
            /// Guid of the database.
            /// </summary>
            [InputMapping((int)Variables.Guid)]
            public Guid Guid;

            /// <summary>
            /// Constructor for Input.
            /// </summary>
            public Input(string server, string database, Guid guid)
            {
                // Every field of the struct must be assigned here, so a new Input field needs a
                // line as well.
                ServerName = server;
                DatabaseName = database;
                Guid = guid;
            }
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
            /// Guid of the database.
            /// </summary>
            [Variable(Direction.Input)]
            Guid,
        }
        /// <summary>
        /// The generic base takes an Output type argument, so this empty struct stands for a
        /// procedure that returns no values.
        /// </summary>
        public struct Output { }
    }
}
