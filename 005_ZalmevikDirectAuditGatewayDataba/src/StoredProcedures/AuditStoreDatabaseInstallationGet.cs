/*
 * Reads the installation name stored in an audit store database picked by server and database. It
 * builds a connection string for that database, opens a separate connection, runs the
 * DatabaseInstallationGet procedure there and reads the 64-character output parameter back. Unlike
 * the versioned procedures it takes no clientVersion and does no version check.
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
    public class AuditStoreDatabaseInstallationGet:
        GatewayStoredProcedure<AuditStoreDatabaseInstallationGet, AuditStoreDatabaseInstallationGet.Input, AuditStoreDatabaseInstallationGet.Output, AuditStoreDatabaseInstallationGet.Variables>
    {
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

        public struct Output
        {
            [OutputMapping((int)Variables.InstallationName, SqlDbType.NVarChar, 64)]
            public string InstallationName;
        }

        public enum Variables
        {
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            ServerName,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            DatabaseName,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            InstallationName,
        }

        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
        public static void StoredProcedure(string server, string database, out string installationName)
        {
            // Set before the try so the out value is assigned even when the call fails and the
            // error is handed to RaiseError.
            installationName = string.Empty;
            try
            {
                string connectionString;

                // The connection targets the audit store database itself, not the context
                // connection, so it is opened and disposed here.
                connectionString = GetAuditStoreDatabaseConnectionString(server, database);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = CreateCommand(conn, "DatabaseInstallationGet", true))
                    {
                        // Size 64 matches the OutputMapping on Output.InstallationName.
                        SqlParameter p = new SqlParameter("@InstallationName", SqlDbType.NVarChar, 64);
                        p.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(p);

                        cmd.ExecuteNonQuery();

                        SqlHelper.GetValue<string>(cmd, Variables.InstallationName, ref installationName);

                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is routed through RaiseError; any other exception propagates
                // unchanged.
                RaiseError(e);
            }
        }
    }
}
