/*
 * Reads the schema version of a separate audit store database and streams it back to the caller as
 * a result set. A connection string is built from the given server, database and extra connection
 * parameters. A new connection is opened to that database and its DatabaseVersionGet procedure is
 * run. The rows it returns are passed unchanged through the SQL pipe, and any SqlException raised
 * on the way is handed to RaiseError.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using static Zalmevik.DirectAudit.Common.SqlClr.DatabaseVersion;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseDatabaseVersionGetV1 : GatewayStoredProcedure<
        AuditStoreDatabaseDatabaseVersionGetV1,
        AuditStoreDatabaseDatabaseVersionGetV1.Input,
        AuditStoreDatabaseDatabaseVersionGetV1.Output,
        AuditStoreDatabaseDatabaseVersionGetV1.Variables>
    {
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            /* IN */ string server,
            /* IN */ string database,
            /* IN */ string additionalConnectionParameters)
        {
            // The try covers building the connection string, opening the connection and running
            // the command. Connection failures and errors from the remote procedure therefore
            // reach the same catch.
            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // The command runs on the newly opened connection to the audit store database,
                    // not on the caller's context connection.
                    using (SqlCommand command = CreateCommand(connection, "DatabaseVersionGet", true))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            // The reader is forwarded as is, so the caller receives whatever
                            // columns DatabaseVersionGet returns. Because of the using nesting,
                            // the reader is disposed before the connection closes.
                            Microsoft.SqlServer.Server.SqlContext.Pipe.Send(reader);
                        }
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }

        public struct Input
        {
            [InputMapping((int)Variables.ServerName)]
            public string ServerName;
            [InputMapping((int)Variables.DatabaseName)]
            public string DatabaseName;
            [InputMapping((int)Variables.AdditionalConnectionParameters)]
            public string AdditionalConnectionParameters;

            public Input(string server, string database, string additionalConnectionParameters)
            {
                ServerName = server;
                DatabaseName = database;
                AdditionalConnectionParameters = additionalConnectionParameters;
            }
        }

        /// <summary>
        /// Version is mapped to column 0 of DatabaseVersionGetResultset rather than to an output
        /// variable, because the value arrives as a result set column.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(DatabaseVersionGetResultset), 0)]
            public string Version;
        }

        /// <summary>
        /// Only input variables exist here; there is no output variable because the version comes
        /// back as rows.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            ServerName,
            [Variable(Direction.Input)]
            DatabaseName,
            [Variable(Direction.Input)]
            AdditionalConnectionParameters,
        }
    }
}
