/*
 * Overwrites the installation name in an audit store database by running that database's
 * DatabaseInstallationUpdate procedure. It builds a connection string from the server and database
 * names, opens a separate connection, and passes the name as its single input parameter. Only the
 * client version is checked; unlike the Set variant, there is no lookup of the owning audit store
 * and no permission check.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [System.Obsolete(), ]
    public partial class AuditStoreDatabaseInstallationUpdate:
        GatewayStoredProcedure<AuditStoreDatabaseInstallationUpdate, AuditStoreDatabaseInstallationUpdate.Input, AuditStoreDatabaseInstallationUpdate.Output, AuditStoreDatabaseInstallationUpdate.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.ServerName)]
            public string ServerName;

            [InputMapping((int)Variables.DatabaseName)]
            public string DatabaseName;

            [InputMapping((int)Variables.InstallationName)]
            public string InstallationName;

            public Input(string server, string database, string installationName)
            {
                ServerName = server;
                DatabaseName = database;
                InstallationName = installationName;
            }
        }

        public enum Variables
        {
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            ServerName,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            DatabaseName,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            InstallationName
        }

        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
        public static void StoredProcedure(string clientVersion, string server, string database, string installationName)
        {
            // Called before any connection string is built or connection opened.
            CheckVersion(clientVersion);

            try
            {
                string connectionString;

                connectionString = GetAuditStoreDatabaseConnectionString(server, database);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = CreateCommand(conn, "DatabaseInstallationUpdate", true))
                    {
                        // Size is left unset, so the parameter length follows installationName.
                        SqlParameter p = new SqlParameter("@InstallationName", SqlDbType.NVarChar);
                        p.Direction = ParameterDirection.Input;
                        p.Value = installationName;
                        cmd.Parameters.Add(p);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException goes through RaiseError; other exceptions propagate.
                RaiseError(e);
            }
        }
        /// <summary>
        /// Empty because nothing is returned, yet required as the base class's Output type
        /// argument.
        /// </summary>
        public struct Output { }
    }
}
