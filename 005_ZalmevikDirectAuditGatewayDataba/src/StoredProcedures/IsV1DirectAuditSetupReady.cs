/*
 * Reports whether a named audit database is set up for the principal named managementdb. That
 * principal counts as set up when it belongs to both the db_datareader role and the db_datawriter
 * role. Each class first checks the client version and then opens its own connection to the target
 * database. It counts the relevant role memberships there and sets isReady only when the count is
 * 2. The V1 class differs only in forwarding additional connection parameters into the connection
 * string.
 */
using System;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Kept for callers that do not pass additional connection parameters; the V1 class below adds
    /// them.
    /// </summary>
    [Obsolete]
    public class IsV1DirectAuditSetupReady : GatewayStoredProcedure<IsV1DirectAuditSetupReady, IsV1DirectAuditSetupReady.Input, IsV1DirectAuditSetupReady.Output, IsV1DirectAuditSetupReady.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string server,
            string database,
            out bool isReady)
        {
            // The client version is checked before isReady is assigned or any connection opens.
            CheckVersion(clientVersion);

            // Starts false so the out parameter has a value whenever the query fails.
            isReady = false;
            try
            {
                string sconnectionString = GetAuditStoreDatabaseConnectionString(server, database, null);

                using (SqlConnection conn = new SqlConnection(sconnectionString))
                {
                    conn.Open();
                    
                    // The joins turn role and member principal ids into names. Each row that
                    // remains is one membership of managementdb in one of the two roles, and COUNT
                    // adds those rows up.
                    string sql = Build(@"SELECT COUNT(Members.name) FROM sys.database_role_members 
                        LEFT JOIN sys.database_principals AS Roles ON sys.database_role_members.role_principal_id = Roles.principal_id
                        LEFT JOIN sys.database_principals AS Members ON sys.database_role_members.member_principal_id = Members.principal_id
                        WHERE (Roles.name = 'db_datareader' OR Roles.name = 'db_datawriter') AND Members.name = 'managementdb'");

                    using (SqlCommand cmd = CreateCommand(conn, sql))
                    {
                        int result = (int)cmd.ExecuteScalar();
                        // Being a member of both roles gives 2, which means ready. Being a member
                        // of db_datareader alone gives 1, which means not ready.
                        isReady = (result == 2);
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SQL errors are caught and passed to RaiseError; other exceptions propagate.
                RaiseError(ex);
            }
        }

        /// <summary>
        /// Struct for holding Stored Procedure's input
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// The input mapping covers server and database only; clientVersion has no field in
            /// Input.
            /// </summary>
            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(0)]
            public string ServerName;

            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(1)]
            public string DatabaseName;

            public Input(
                string server, 
                string database)
            {
                ServerName = server;
                DatabaseName = database;
            }
        }

        /// <summary>
        /// Struct for holding Stored Procedure's output
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Readiness is returned as a SQL bit at output position 2.
            /// </summary>
            [Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(2, SqlDbType.Bit)]
            public bool IsReady;
        }

        /// <summary>
        /// Member order follows the mapping: server, database, then the output flag.
        /// </summary>
        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            ServerName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            DatabaseName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            IsReady,
        }
    }

    /// <summary>
    /// Same readiness check as the obsolete class, with extra connection parameters forwarded to
    /// the connection string.
    /// </summary>
    public class IsV1DirectAuditSetupReadyV1 : GatewayStoredProcedure<IsV1DirectAuditSetupReadyV1, IsV1DirectAuditSetupReadyV1.Input, IsV1DirectAuditSetupReadyV1.Output, IsV1DirectAuditSetupReadyV1.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string server,
            string database,
            string additionalConnectionParameters,
            out bool isReady)
        {
            // The version check comes first, so a failure here happens before any connection is
            // opened.
            CheckVersion(clientVersion);

            isReady = false;
            try
            {
                // additionalConnectionParameters is passed through unchanged, including when it is
                // null.
                string sconnectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);

                using (SqlConnection conn = new SqlConnection(sconnectionString))
                {
                    conn.Open();
                    
                    // This is the same membership query as the obsolete class, so a change to one
                    // should be made in both.
                    string sql = Build(@"SELECT COUNT(Members.name) FROM sys.database_role_members 
                        LEFT JOIN sys.database_principals AS Roles ON sys.database_role_members.role_principal_id = Roles.principal_id
                        LEFT JOIN sys.database_principals AS Members ON sys.database_role_members.member_principal_id = Members.principal_id
                        WHERE (Roles.name = 'db_datareader' OR Roles.name = 'db_datawriter') AND Members.name = 'managementdb'");

                    using (SqlCommand cmd = CreateCommand(conn, sql))
                    {
                        int result = (int)cmd.ExecuteScalar();
                        // For example, one membership row gives false and two rows give true. The
                        // query cannot return a count above 2 unless managementdb appears more
                        // than once per role.
                        isReady = (result == 2);
                    }
                }
            }
            catch (SqlException ex)
            {
                RaiseError(ex);
            }
        }

        /// <summary>
        /// Struct for holding Stored Procedure's input
        /// </summary>
        public struct Input
        {
            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(0)]
            public string ServerName;

            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(1)]
            public string DatabaseName;

            /// <summary>
            /// Position 2 holds the extra connection parameters, so the output moves to position 3.
            /// </summary>
            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(2)]
            public string AdditionalConnectionParameters;

            public Input(
                string server,
                string database,
                string additionalConnectionParameters)
            {
                ServerName = server;
                DatabaseName = database;
                AdditionalConnectionParameters = additionalConnectionParameters;
            }
        }

        /// <summary>
        /// Struct for holding Stored Procedure's output
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The output follows the three mapped inputs.
            /// </summary>
            [Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(3, SqlDbType.Bit)]
            public bool IsReady;
        }

        /// <summary>
        /// Member order mirrors the Input fields and then the output flag.
        /// </summary>
        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            ServerName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            DatabaseName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            AdditionalConnectionParameters,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            IsReady,
        }
    }
}
