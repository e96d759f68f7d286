/*
 * Reads the installation name stored in an audit store database, addressed by server, database
 * name and extra connection parameters. The method opens a direct connection and calls the remote
 * DatabaseInstallationGet procedure with one NVarChar(64) output parameter. It then copies that
 * value into installationName through SqlHelper.GetValue, keyed by Variables.InstallationName.
 * Unlike most calls here, it takes no client version. A SqlException is handed to RaiseError.
 */
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseInstallationGetV1 : GatewayStoredProcedure<AuditStoreDatabaseInstallationGetV1, AuditStoreDatabaseInstallationGetV1.Input, AuditStoreDatabaseInstallationGetV1.Output, AuditStoreDatabaseInstallationGetV1.Variables>
    {
        #region Stored procedure code

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string server, string database, string additionalConnectionParameters, out string installationName)
        {
            // The compiler requires the out parameter to be assigned on every path, so if
            // RaiseError returns the caller gets an empty string.
            installationName = string.Empty;
            
            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (SqlCommand sqlCommand = CreateCommand(sqlConnection, "DatabaseInstallationGet", true))
                    {
                        // The size 64 must match the 64 in the OutputMapping on
                        // Output.InstallationName, so that both describe the same output
                        // parameter.
                        SqlParameter installationNameParameter = new SqlParameter("@InstallationName", System.Data.SqlDbType.NVarChar, 64);
                        installationNameParameter.Direction = System.Data.ParameterDirection.Output;
                        sqlCommand.Parameters.Add(installationNameParameter);
                        sqlCommand.ExecuteNonQuery();
                        // This read must follow ExecuteNonQuery, because output parameter values
                        // are only filled in once the command has completed.
                        SqlHelper.GetValue(sqlCommand, Variables.InstallationName, ref installationName);
                    }
                }
            }
            catch (SqlException ex)
            {
                RaiseError(ex);
            }
        }

        #endregion

        #region Nested types

        public struct Input
        {
            [InputMapping(0)]
            public string ServerName;

            [InputMapping(1)]
            public string DatabaseName;

            [InputMapping(2)]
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
            /// <summary>
            /// Index 3 is the fourth parameter, after the three inputs at 0 to 2.
            /// </summary>
            [OutputMapping(3, System.Data.SqlDbType.NVarChar, 64)]
            public string InstallationName;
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
            InstallationName,
        }

        #endregion
    }
}
