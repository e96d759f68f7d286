using System;
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Get count of records in specified audit store database
    /// </summary>
    public class AuditStoreDatabaseRecordCountGetById : GatewayStoredProcedure<AuditStoreDatabaseRecordCountGetById, AuditStoreDatabaseRecordCountGetById.Input, AuditStoreDatabaseRecordCountGetById.Output, AuditStoreDatabaseRecordCountGetById.Variables>
    {
        /// <summary>
        /// Input variables.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// @DatabaseId - database id.
            /// </summary>
            [InputMapping(0)]
            public int DatabaseId;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="databaseId">Database id.</param>
            public Input(int databaseId)
            {
                // The single input is InputMapping 0. Count follows as OutputMapping 1.
                DatabaseId = databaseId;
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
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Variable numbers and direction.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// @DatabaseId - database id.
            /// </summary>
            [Variable(Direction.Input)]
            DatabaseId = 0,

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
        /// <param name="databaseId">Database id.</param>
        /// <param name="count">Count of records in database.</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion, // varchar(20)
            int databaseId,
            out int count // int
            )
        {
            // Only the version is checked. The id is resolved to a connection string without any
            // further permission check.
            CheckVersion(clientVersion);

            // initialize
            count = 0;

            try
            {
                // The id, not a server and database name, chooses the connection. The target
                // procedure receives no inputs from this code.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // This calls the same RecordCountGet as the name-based classes. Only the way
                    // the connection is chosen differs.
                    using (SqlCommand cmd = StoredProcedure<AuditStoreDatabaseRecordCountGetById, Input, Output, Variables>.CreateCommand(conn, "RecordCountGet", true))
                    {
                        // define output parameters
                        SqlParameter prm;

                        // @Count
                        prm = new SqlParameter("@Count", SqlDbType.Int);
                        // Without Output direction, @Count would not carry the procedure's result
                        // back.
                        prm.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(prm);

                        cmd.ExecuteNonQuery();

                        // Valid only after ExecuteNonQuery has completed.
                        SqlHelper.GetValue(cmd, Variables.Count, ref count);
                    }
                }
            }
            catch (SqlException e)
            {
                // The using blocks have already disposed the command and connection. Other
                // exception types are not caught.
                RaiseError(e);
            }
        }
    } // AuditStoreDatabaseRecordCountGetById
} // Zalmevik.DirectAudit.GatewayDatabase
