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
    /// This procedure returns the named server property.
    /// </summary>
    [Obsolete]
    public class ServerPropertyGet :
        GatewayStoredProcedure<ServerPropertyGet, ServerPropertyGet.Input, ServerPropertyGet.Output, ServerPropertyGet.Variables>
    {
        /// <summary>
        /// This is the actual stored procedure.
        /// All usage checking, logging, and exception handling is wrapped around this in the case where this is a
        /// remote procedure call. In the case where it is being called directly in T-SQL then we won't have the wrappers
        /// implicit in remoting where all these exceptions are caught.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string server, string propertyName, out object result)
        {
            CheckVersion(clientVersion);
            // null is what the caller gets on any path that does not reach ExecuteScalar.
            result = null;
            try
            {
                // Retrieve a connection string to the master database on the server.
                string connectionString = GetAuditStoreDatabaseConnectionString(server);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // Return a server property
                    using (
                        SqlCommand cmd =
                            CreateCommand(
                                connection,
                                "SELECT SERVERPROPERTY(@propertyName)"
                            )
                    )
                    {
                        // The cast to object is needed because string and DBNull share no type for
                        // the ?? operator. A null parameter value would not be sent at all, while
                        // DBNull.Value sends SQL NULL.
                        cmd.Parameters.AddWithValue("@propertyName", (object)propertyName ?? DBNull.Value);
                        // SERVERPROPERTY returns sql_variant, matching the Variant mapping on
                        // Output.Result. It gives NULL for an unknown property name, and
                        // ExecuteScalar reports that as DBNull.Value, not null.
                        result = cmd.ExecuteScalar();
                        SqlTrace.Trace(connection, "ServerPropertyGet result: {0}", result);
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
            /// Property name.
            /// </summary>
            [InputMapping((int)Variables.PropertyName)]
            public string PropertyName;

            /// <summary>
            /// Constructor for Input.
            /// </summary>
            public Input(string server, string propertyName)
            {
                // Every field of the struct must be assigned here, so a new Input field needs a
                // line as well.
                ServerName = server;
                PropertyName = propertyName;
            }
        }
        /// <summary>
        /// Output parameters.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The requested property value.
            /// </summary>
            [OutputMapping((int)Variables.Result, SqlDbType.Variant)]
            public object Result;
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
            /// Property name.
            /// </summary>
            [Variable(Direction.Input)]
            PropertyName,

            /// <summary>
            /// Result value.
            /// </summary>
            [Variable(Direction.Output)]
            Result,
        }
    }
}
