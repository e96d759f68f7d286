/*
 * Stores an installation name in an audit store database after checking that the caller may manage
 * the audit store that owns it. It first finds the AuditStoreId for the server and database pair
 * in the gateway's AuditStoreDatabase table over the context connection, then passes that id to
 * CanManageAuditStore. Only after that does it open a separate connection to the audit store
 * database and run DatabaseInstallationSet with the new name. The lookup must precede the
 * permission check, and the check must precede the write.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [System.Obsolete(), ]
    public partial class AuditStoreDatabaseInstallationSet:
        GatewayStoredProcedure<AuditStoreDatabaseInstallationSet, AuditStoreDatabaseInstallationSet.Input, AuditStoreDatabaseInstallationSet.Output, AuditStoreDatabaseInstallationSet.Variables>
    {
        /// <summary>
        /// Field order mirrors the three input Variables, which the InputMapping attributes refer
        /// to by ordinal.
        /// </summary>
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
            CheckVersion(clientVersion);

            string commandText;

            // Build assembles the query from keywords, table column members and the table type, so
            // column names come from AuditStoreDatabase rather than literal text.
            commandText = Build(
               "SELECT",
               AuditStoreDatabase.AuditStoreId,
               "FROM",
               typeof(AuditStoreDatabase),
               "WHERE",
               AuditStoreDatabase.Server,
               "=",
               "@Server",
               "AND",
               AuditStoreDatabase.Database,
               "=",
               "@Database");

            // Declared outside the using blocks so the id outlives the context connection and
            // reaches the permission check.
            int auditStoreId;
            using (SqlConnection conn = new SqlConnection("context connection=true"))
            {
                conn.Open();
                using (SqlCommand cmd = SqlHelper.CreateCommand(conn, commandText))
                {
                    cmd.Parameters.AddRange(
                        new SqlParameter[] {
                            InputParameter("@Server", typeof(string), server),
                            InputParameter("@Database", typeof(string), database)
                            }
                        );
                    // SingleRow asks for at most one row; only the first column, AuditStoreId, is
                    // read.
                    using (SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        rdr.Read();
                        auditStoreId = (int)rdr[0];
                    }
                    SqlTrace.Trace(conn, "Result: {0}", auditStoreId);
                }
            }

            // Runs before anything is written to the audit store database, so a denied caller
            // changes nothing there.
            if (!CanManageAuditStore(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseInstallationSet stored procedure.");
            }

            // Only the write step is inside the try; a SqlException from the lookup above is not
            // passed to RaiseError.
            try
            {
                string connectionString;

                connectionString = GetAuditStoreDatabaseConnectionString(server, database);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = CreateCommand(conn, "DatabaseInstallationSet", true))
                    {
                        // No size is given, so the parameter length follows the value passed in.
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
                RaiseError(e);
            }
        }
        /// <summary>
        /// Empty because the procedure returns nothing, but the base class still needs an Output
        /// type argument.
        /// </summary>
        public struct Output { }
    }
}
