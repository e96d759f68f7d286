using System;
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Get count of records in specified audit store database
    /// </summary>
    [Obsolete]
    public class AuditStoreDatabaseRecordCountGet : GatewayStoredProcedure<AuditStoreDatabaseRecordCountGet, AuditStoreDatabaseRecordCountGet.Input, AuditStoreDatabaseRecordCountGet.Output, AuditStoreDatabaseRecordCountGet.Variables>
    {
        /// <summary>
        /// Input variables.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// @ServerName - database server
            /// </summary>
            [InputMapping(0)]
            public string ServerName;

            /// <summary>
            /// @DatabaseName - database name
            /// </summary>
            [InputMapping(1)]
            public string DatabaseName;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="server">Database server.</param>
            /// <param name="database">Database name.</param>
            public Input(string server, string database)
            {
                // Field order mirrors InputMapping 0 and 1. Count follows as OutputMapping 2.
                ServerName = server;
                DatabaseName = database;
            }
        }

        /// <summary>
        /// Output variables.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// @Count - Count of records in database.
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Variable numbers and direction.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// @ServerName - database server
            /// </summary>
            [Variable(Direction.Input)]
            ServerName = 0,

            /// <summary>
            /// @DatabaseName - database name
            /// </summary>
            [Variable(Direction.Input)]
            DatabaseName,

            /// <summary>
            /// @Count - Count of records in database.
            /// </summary>
            [Variable(Direction.Output)]
            Count,
        };

        /// <summary>
        /// Stored procedure entry point.
        /// </summary>
        /// <param name="clientVersion">Version of client code calling stored procedure.</param>
        /// <param name="server">Database server.</param>
        /// <param name="database">Database name.</param>
        /// <param name="count">Count of records in database.</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion, // varchar(20)
            string server, // nvarchar(128)
            string database, // nvarchar(128)
            out int count // int
            )
        {
            // Server and database come straight from the caller rather than from a stored id. No
            // permission check follows the version check.
            CheckVersion(clientVersion);

            // initialize
            count = 0;

            try
            {
                // The additional connection parameters are passed as null here.
                // AuditStoreDatabaseRecordCountGetV1 passes the caller's value in this position
                // and otherwise builds the connection the same way.
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, null);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // The target name RecordCountGet is shared with
                    // AuditStoreDatabaseRecordCountGetById and AuditStoreDatabaseRecordCountGetV1,
                    // so a change to its parameters affects all three.
                    using (SqlCommand cmd = StoredProcedure<AuditStoreDatabaseRecordCountGet, Input, Output, Variables>.CreateCommand(conn, "RecordCountGet", true))
                    {
                        // define output parameters
                        SqlParameter prm;

                        // @Count
                        prm = new SqlParameter("@Count", SqlDbType.Int);
                        // Output direction is needed for the procedure's count to be copied back.
                        prm.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(prm);

                        cmd.ExecuteNonQuery();

                        // This read comes after ExecuteNonQuery, once the output value has been
                        // filled in.
                        SqlHelper.GetValue(cmd, Variables.Count, ref count);
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException reaches this handler, after the connection has been disposed.
                RaiseError(e);
            }
        }
    } // AuditStoreDatabaseRecordCountGet
} // Zalmevik.DirectAudit.GatewayDatabase
