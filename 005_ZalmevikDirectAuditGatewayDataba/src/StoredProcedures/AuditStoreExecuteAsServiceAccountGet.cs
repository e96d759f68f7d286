/*
 * Reads one service-account name that is stored as an extended property in a remote audit store
 * database, and returns it through an output parameter. StoredProcedure builds an audit store
 * connection string from the server and database arguments and opens a connection. It then runs
 * one scalar query against sys.extended_properties for a fixed property name. The Variables enum
 * numbers the parameters, and the Input and Output structs refer to those numbers so the
 * GatewayStoredProcedure base class can pair each field with a parameter.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Obsolete makes the compiler warn wherever this class is referenced. The V1 class below does
    /// the same lookup but also takes extra connection parameters.
    /// </summary>
    [Obsolete]
    public class AuditStoreExecuteAsServiceAccountGet : GatewayStoredProcedure<
        AuditStoreExecuteAsServiceAccountGet,
        AuditStoreExecuteAsServiceAccountGet.Input,
        AuditStoreExecuteAsServiceAccountGet.Output,
        AuditStoreExecuteAsServiceAccountGet.Variables>
    {
        // This enum defines all the variables used
        // This maps 1 to 1 to the Input and Output structures
        // I.e. Input.Version -> Variables.Version, Output.Version -> Variables.Version
        public enum Variables
        {
            [Variable(Direction.Input)] ServerName,
            [Variable(Direction.Input)] DatabaseName,

            [Variable(Direction.Output)] ExecuteAs
        }

        // This struct defines the input parameters
        public struct Input
        {
            [InputMapping((int)Variables.ServerName)]
            public string ServerName;

            [InputMapping((int)Variables.DatabaseName)]
            public string DatabaseName;

            public Input(string server, string database)
            {
                ServerName = server;
                DatabaseName = database;
            }
        }

        // This struct defines the output parameters
        public struct Output
        {
            /// <summary>
            /// The 128 size matches the CONVERT(NVARCHAR(128)) in the query, so the value returned
            /// always fits this parameter.
            /// </summary>
            [OutputMapping((int)Variables.ExecuteAs, SqlDbType.NVarChar, 128)]
            public string ExecuteAs;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string server,
                                           string database,
                                           out string executeAs)
        {
            // An out parameter must be assigned on every path, including the one where RaiseError
            // returns from the catch block. The value stays null when no property row matches,
            // because ExecuteScalar returns null for an empty result.
            executeAs = null;

            try
            {
                // Create a connection to the audit store
                string connectStr = GetAuditStoreDatabaseConnectionString(server, database, null);
                using (SqlConnection connection = new SqlConnection(connectStr))
                {
                    connection.Open();

                    string query = string.Format(
                        "SELECT CONVERT(NVARCHAR(128), value) FROM sys.extended_properties WHERE name = '{0}'",
                        "Zalmevik.Database.StoredProcedures.ServiceAccount");

                    // Create and execute the command
                    using (SqlCommand command = CreateCommand(connection, query))
                    {
                        executeAs = (string)command.ExecuteScalar();
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }
    }
}
