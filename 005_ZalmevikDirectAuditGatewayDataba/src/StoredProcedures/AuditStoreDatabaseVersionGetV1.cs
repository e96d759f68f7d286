/*
 * Reads a version string from a separate audit store database through its VersionGet procedure and
 * returns it as an out parameter, after checking the client version. A connection string is built
 * from server, database and extra parameters, and a dedicated connection is opened. The value
 * arrives in an nvarchar output parameter of length 10 and is copied into version. A SqlException
 * from the remote work is passed to RaiseError.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseVersionGetV1 : GatewayStoredProcedure<
        AuditStoreDatabaseVersionGetV1,
        AuditStoreDatabaseVersionGetV1.Input,
        AuditStoreDatabaseVersionGetV1.Output,
        AuditStoreDatabaseVersionGetV1.Variables>
    {
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            /* IN */ string clientVersion,
            /* IN */ string server,
            /* IN */ string database,
            /* IN */ string additionalConnectionParameters,
            /* OUT */ out string version)
        {
            // CheckVersion runs outside the try and before any connection, so its errors are not
            // handled by the SqlException catch. version is set next so that the catch path leaves
            // it definitely assigned as string.Empty.
            CheckVersion(clientVersion);
            version = string.Empty;

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, "VersionGet", true))
                    {
                        // The size of 10 caps the returned value. ADO.NET truncates a
                        // variable-length output to the parameter's Size, so a longer string from
                        // VersionGet would arrive cut to 10 characters.
                        SqlParameter output = new SqlParameter("@Version", SqlDbType.NVarChar, 10);
                        output.Direction = ParameterDirection.Output;
                        command.Parameters.Add(output);

                        command.ExecuteNonQuery();

                        // Reads the output into version; this only works after ExecuteNonQuery has
                        // run.
                        command.GetValue(Variables.Version, ref version);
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

        public struct Output
        {
            [OutputMapping((int)Variables.Version, SqlDbType.NVarChar, 10)]
            public string Version;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            ServerName,
            [Variable(Direction.Input)]
            DatabaseName,
            [Variable(Direction.Input)]
            AdditionalConnectionParameters,
            [Variable(Direction.Output)]
            Version
        }
    }
}
