using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Opens a separate connection to the given reporting database and calls its
    /// IsSqlServerAuthenticationEnabled procedure to learn whether SQL logins are allowed.
    /// </summary>
    public class ReportingDatabaseIsSqlServerAuthenticationEnabled : GatewayStoredProcedure<
        ReportingDatabaseIsSqlServerAuthenticationEnabled,
        ReportingDatabaseIsSqlServerAuthenticationEnabled.Input,
        ReportingDatabaseIsSqlServerAuthenticationEnabled.Output,
        ReportingDatabaseIsSqlServerAuthenticationEnabled.Variables>
    {
        // This enum defines all the variables used
        // This maps 1 to 1 to the Input and Output structures
        // I.e. Input.Version -> Variables.Version, Output.Version -> Variables.Version
        public enum Variables
        {
            [Variable(Direction.Input)]
            Server,
            [Variable(Direction.Input)]
            Database,

            [Variable(Direction.Output)]
            Result
        }

        // This struct defines the input parameters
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

        // This struct defines the output parameters
        public struct Output
        {
            /// <summary>
            /// Bit maps to bool, matching the Bit output parameter created below.
            /// </summary>
            [OutputMapping((int)Variables.Result, SqlDbType.Bit)]
            public bool Result;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion,
                                           string server,
                                           string database,
                                           out bool result)
        {
            CheckVersion(clientVersion);

            // Assigned first so the out parameter has a value on every path, including the catch.
            result = false;

            try
            {
                // Create a connection to the given reporting database using the context user
                string connectStr = GetReportingDatabaseConnectionString(server, database, null);
                // A real connection is needed here, because the target server and database are
                // supplied by the caller.
                using (SqlConnection conn = new SqlConnection(connectStr))
                {
                    conn.Open();

                    // Create and execute the stored prodecure
                    using (SqlCommand command = CreateCommand(conn, "IsSqlServerAuthenticationEnabled", true))
                    {
                        // Add the output parameter where we'll receive the result
                        SqlParameter param = new SqlParameter("@Result", SqlDbType.Bit);
                        param.Direction = ParameterDirection.Output;
                        command.Parameters.Add(param);

                        // Execute
                        command.ExecuteNonQuery();

                        // Get the result value
                        SqlHelper.GetValue(command, Variables.Result, ref result);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is caught and passed to RaiseError. Other exceptions propagate
                // unchanged.
                RaiseError(e);
            }
        }
    }
}
