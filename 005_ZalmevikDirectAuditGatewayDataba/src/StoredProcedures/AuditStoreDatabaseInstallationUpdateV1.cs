/*
 * Sends a new installation name to an audit store database, addressed by server, database and
 * extra connection parameters. After the client version check, it opens a direct connection and
 * runs the remote DatabaseInstallationUpdate procedure with the name as its only input parameter.
 * Any SqlException goes to RaiseError. It has the same shape as the Set variant but runs no
 * AuditStoreId lookup or CanManageAuditStore check before connecting.
 */
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseInstallationUpdateV1 : GatewayStoredProcedure<AuditStoreDatabaseInstallationUpdateV1, AuditStoreDatabaseInstallationUpdateV1.Input, AuditStoreDatabaseInstallationUpdateV1.Output, AuditStoreDatabaseInstallationUpdateV1.Variables>
    {
        #region Stored procedure code

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string server, string database, string additionalConnectionParameters, string installationName)
        {
            // Outside the try block, so whatever it throws bypasses RaiseError.
            CheckVersion(clientVersion);

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (SqlCommand sqlCommand = CreateCommand(sqlConnection, "DatabaseInstallationUpdate", true))
                    {
                        // Size is left unset, so SqlClient derives it from the value. A null
                        // installationName is assigned as is and not converted to DBNull.
                        SqlParameter installationNameParameter = new SqlParameter("@InstallationName", System.Data.SqlDbType.NVarChar);
                        installationNameParameter.Direction = ParameterDirection.Input;
                        installationNameParameter.Value = installationName;
                        sqlCommand.Parameters.Add(installationNameParameter);
                        sqlCommand.ExecuteNonQuery();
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

            [InputMapping(3)]
            public string InstallationName;

            /// <summary>
            /// The assignments run in a different order from the fields. This is harmless, because
            /// each field is set exactly once, as a struct constructor requires.
            /// </summary>
            public Input(string server, string database, string additionalConnectionParameters, string installationName)
            {
                ServerName = server;
                DatabaseName = database;
                InstallationName = installationName;
                AdditionalConnectionParameters = additionalConnectionParameters;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            ServerName,

            [Variable(Direction.Input)]
            DatabaseName,

            [Variable(Direction.Input)]
            AdditionalConnectionParameters,

            [Variable(Direction.Input)]
            InstallationName,
        }

        #endregion
        /// <summary>
        /// Empty because the call returns no values; it fills the Output type argument of the base
        /// class.
        /// </summary>
        public struct Output { }
    }
}
