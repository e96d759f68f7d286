/*
 * Reads the type value of a separate audit store database through its DatabaseTypeGet procedure
 * and returns it as an int out parameter. A connection string is made from server, database and
 * extra connection parameters, and a new connection is opened. An int output parameter named @Type
 * is filled by the remote call and then copied into type. A SqlException from building the string,
 * connecting or executing goes to RaiseError.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseTypeGetV1 : GatewayStoredProcedure<
        AuditStoreDatabaseTypeGetV1,
        AuditStoreDatabaseTypeGetV1.Input,
        AuditStoreDatabaseTypeGetV1.Output,
        AuditStoreDatabaseTypeGetV1.Variables>
    {
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            /* IN */ string server,
            /* IN */ string database,
            /* IN */ string additionalConnectionParameters,
            /* OUT */ out int type)
        {
            // -1 is set before the try so that type is definitely assigned on the catch path. It
            // stays -1 whenever the output is not read back.
            type = -1;

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, "DatabaseTypeGet", true))
                    {
                        // @Type is the only parameter and is declared as output, so
                        // DatabaseTypeGet receives no inputs.
                        SqlParameter typeOutput = new SqlParameter("@Type", SqlDbType.Int);
                        typeOutput.Direction = ParameterDirection.Output;
                        command.Parameters.Add(typeOutput);

                        command.ExecuteNonQuery();

                        // Copies the output into type after ExecuteNonQuery, which is when output
                        // parameters hold their values.
                        command.GetValue(Variables.Type, ref type);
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
            [OutputMapping((int)Variables.Type, SqlDbType.Int)]
            public int Type;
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
            Type
        }
    }
}
