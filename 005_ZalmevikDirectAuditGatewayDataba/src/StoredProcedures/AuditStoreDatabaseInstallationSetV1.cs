/*
 * Stores an installation name in an audit store database, but only after a permission check. First
 * it looks up the AuditStoreId registered for the given server and database in the gateway's own
 * AuditStoreDatabase table, using the in-process context connection. It passes that id to
 * CanManageAuditStore and calls RaiseUnauthorizedException if the check fails. Only then does it
 * open a direct connection to the audit store and run DatabaseInstallationSet with the name as an
 * input parameter. The lookup sits outside the try block, so a SqlException raised there does not
 * go through RaiseError.
 */
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseInstallationSetV1 : GatewayStoredProcedure<AuditStoreDatabaseInstallationSetV1, AuditStoreDatabaseInstallationSetV1.Input, AuditStoreDatabaseInstallationSetV1.Output, AuditStoreDatabaseInstallationSetV1.Variables>
    {
        #region Stored procedure code

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string server, string database, string additionalConnectionParameters, string installationName)
        {
            CheckVersion(clientVersion);

            // Build receives the query as a sequence of tokens. Table and column references come
            // from the AuditStoreDatabase type, and @Server and @Database are parameter
            // placeholders filled in below.
            string getSecDataCmdText = Build(
                "SELECT",
                AuditStoreDatabase.AuditStoreId,
                "FROM",
                typeof(AuditStoreDatabase),
                "WHERE",
                AuditStoreDatabase.Server, "=", "@Server",
                "AND",
                AuditStoreDatabase.Database, "=", "@Database"
                );

            int res;
            using (SqlConnection sqlConnection = new SqlConnection("context connection=true"))
            {
                sqlConnection.Open();
                using (SqlCommand command = SqlHelper.CreateCommand(sqlConnection, getSecDataCmdText))
                {
                    // Null arguments become DBNull.Value, because a parameter whose Value is C#
                    // null is not sent as SQL NULL.
                    command.Parameters.Add("@Server", SqlDbType.NVarChar).Value = (object)server ?? System.DBNull.Value;
                    command.Parameters.Add("@Database", SqlDbType.NVarChar).Value = (object)database ?? System.DBNull.Value;
                    // SingleRow asks for at most one row. Only the first column of that row is
                    // read, as the AuditStoreId.
                    using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        reader.Read();
                        res = (int)reader[0];
                    }
                    SqlTrace.Trace(sqlConnection, "Result: {0}", res);
                }
            }

            // The caller's rights are judged against the audit store registered for this server
            // and database, and this happens before any remote connection is opened.
            if (!CanManageAuditStore(res))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseInstallationSetV1 stored procedure.");
            }

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (SqlCommand sqlCommand = CreateCommand(sqlConnection, "DatabaseInstallationSet", true))
                    {
                        // No size is given, so SqlClient derives it from the value. The value is
                        // assigned as is, without the DBNull substitution used for the lookup
                        // parameters.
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

            /// <summary>
            /// Index 3 follows the three connection inputs; clientVersion is not numbered.
            /// </summary>
            [InputMapping(3)]
            public string InstallationName;

            public Input(string server, string database, string additionalConnectionParameters, string installationName)
            {
                ServerName = server;
                DatabaseName = database;
                AdditionalConnectionParameters = additionalConnectionParameters;
                InstallationName = installationName;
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
        /// Empty because the procedure returns nothing; it still supplies the Output type argument
        /// the generic base class needs.
        /// </summary>
        public struct Output { }
    }
}
