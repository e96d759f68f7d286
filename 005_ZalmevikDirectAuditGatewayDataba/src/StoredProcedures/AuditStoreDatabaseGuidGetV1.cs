/*
 * Fetches the identifying GUID stored in a separate audit store database. It builds a connection
 * string from the server, database and extra parameters and opens its own connection. It then runs
 * DatabaseGuidGet with a uniqueidentifier output parameter and copies that output into the guid
 * out parameter. A SqlException from any of these steps goes to RaiseError.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseGuidGetV1 : GatewayStoredProcedure<
        AuditStoreDatabaseGuidGetV1,
        AuditStoreDatabaseGuidGetV1.Input,
        AuditStoreDatabaseGuidGetV1.Output,
        AuditStoreDatabaseGuidGetV1.Variables>
    {
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            /* IN */ string server,
            /* IN */ string database,
            /* IN */ string additionalConnectionParameters,
            /* OUT */ out Guid guid)
        {
            // Assigned before the try so that the out parameter is definitely assigned on the
            // catch path, as C# requires. Guid.Empty is what remains if the value is never read.
            guid = Guid.Empty;

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, "DatabaseGuidGet", true))
                    {
                        // Only this output parameter is added, so DatabaseGuidGet is called with
                        // no inputs and is expected to fill @Guid.
                        SqlParameter output = new SqlParameter("@Guid", SqlDbType.UniqueIdentifier);
                        output.Direction = ParameterDirection.Output;
                        command.Parameters.Add(output);

                        // ExecuteNonQuery is used because the result comes back through the output
                        // parameter, which holds its value only once execution completes.
                        command.ExecuteNonQuery();

                        // Reads the output value into guid; this must come after ExecuteNonQuery.
                        command.GetValue(Variables.Guid, ref guid);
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
            [OutputMapping((int)Variables.Guid, SqlDbType.UniqueIdentifier)]
            public Guid Guid;
        }

        /// <summary>
        /// ServerName, DatabaseName and AdditionalConnectionParameters mirror the method's inputs.
        /// Guid is the one output, typed as uniqueidentifier in Output.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            ServerName,
            [Variable(Direction.Input)]
            DatabaseName,
            [Variable(Direction.Input)]
            AdditionalConnectionParameters,
            [Variable(Direction.Output)]
            Guid
        }
    }
}
