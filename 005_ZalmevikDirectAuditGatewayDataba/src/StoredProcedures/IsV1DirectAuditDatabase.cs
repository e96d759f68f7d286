/*
 * Checks whether a named server and database hold exactly one extended property called
 * serviceConnectionPoint, and returns the answer as a bit output. Both classes run the same query
 * on a direct connection they open themselves. The obsolete class builds its connection string
 * from server and database alone. The V1 class also forwards a string of additional connection
 * parameters. In each class the Input, Output and Variables members give the parameter positions
 * and directions used by the mapping attributes.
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
    /// Kept for callers that pass only server and database; IsV1DirectAuditDatabaseV1 below runs
    /// the same check with extra connection parameters.
    /// </summary>
    [Obsolete]
    public class IsV1DirectAuditDatabase : GatewayStoredProcedure<IsV1DirectAuditDatabase, IsV1DirectAuditDatabase.Input, IsV1DirectAuditDatabase.Output, IsV1DirectAuditDatabase.Variables >
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string server,
            string database,
            out bool result)
        {
            // The out parameter must hold a value on every path, so it starts at false and becomes
            // true only after the count check succeeds.
            result = false;
            try
            {
                // Passes null in the slot where the V1 class passes its additional connection
                // parameters.
                string sconnectionString = GetAuditStoreDatabaseConnectionString(server, database, null);

                using (SqlConnection conn = new SqlConnection(sconnectionString))
                {
                    // This is a separate connection to the target database, not the caller's
                    // context connection, so the query reads that database's own extended
                    // properties.
                    conn.Open();

                    string sql = string.Format("SELECT COUNT(value) FROM sys.extended_properties WHERE name = '{0}'", "serviceConnectionPoint");

                    using (SqlCommand cmd = CreateCommand(conn, sql))
                    {
                        // COUNT returns an int, so the cast holds. For example, a count of 0 or 2
                        // gives false, and only a count of exactly 1 gives true.
                        int version = (int)cmd.ExecuteScalar();
                        result = (version == 1);
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught and handed to RaiseError; any other exception type
                // passes out of the procedure unchanged.
                RaiseError(ex);
            }
        }

        /// <summary>
        /// Struct for holding Stored Procedure's input
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Position 0 is the server name, the first argument of StoredProcedure.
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
            /// The result is the third parameter, at position 2, and travels as a SQL bit.
            /// </summary>
            [Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(2, SqlDbType.Bit)]
            public bool Result;
        }

        /// <summary>
        /// The member order matches the mapping positions: two inputs followed by one output.
        /// </summary>
        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            ServerName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            DatabaseName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Result,
        }
    }

    /// <summary>
    /// Same check as the obsolete class, with one more input that is forwarded into the connection
    /// string.
    /// </summary>
    public class IsV1DirectAuditDatabaseV1 : GatewayStoredProcedure<IsV1DirectAuditDatabaseV1, IsV1DirectAuditDatabaseV1.Input, IsV1DirectAuditDatabaseV1.Output, IsV1DirectAuditDatabaseV1.Variables>
    {
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string server,
            string database,
            string additionalConnectionParameters,
            out bool result)
        {
            result = false;
            try
            {
                // additionalConnectionParameters goes to the connection string builder as given,
                // including when it is null.
                string sconnectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);

                using (SqlConnection conn = new SqlConnection(sconnectionString))
                {
                    conn.Open();

                    string sql = string.Format("SELECT COUNT(value) FROM sys.extended_properties WHERE name = '{0}'", "serviceConnectionPoint");

                    using (SqlCommand cmd = CreateCommand(conn, sql))
                    {
                        int version = (int)cmd.ExecuteScalar();
                        // Exactly one matching property yields true; zero or several yield false.
                        result = (version == 1);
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
            /// The extra connection parameters sit at position 2, which moves the output to
            /// position 3.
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
            /// Position 3 follows the three inputs.
            /// </summary>
            [Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(3, SqlDbType.Bit)]
            public bool Result;
        }

        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            ServerName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            DatabaseName,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            AdditionalConnectionParameters,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
            Result,
        }
    }
}
