using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Gets time of oldest record in specified audit store database
    /// </summary>
    public class AuditStoreDatabaseOldestRecordGet : GatewayStoredProcedure<AuditStoreDatabaseOldestRecordGet, AuditStoreDatabaseOldestRecordGet.Input, AuditStoreDatabaseOldestRecordGet.Output, AuditStoreDatabaseOldestRecordGet.Variables>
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
                // The single input is InputMapping 0. Count and StartTime are outputs 1 and 2.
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

            /// <summary>
            /// @StartTime - Time that the oldest record occured.
            /// </summary>
            [OutputMapping(2, SqlDbType.DateTime)]
            public DateTime StartTime;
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

            /// <summary>
            /// @StartTime - Time that the oldest record occured.
            /// </summary>
            [Variable(Direction.Output)]
            StartTime
        };

        /// <summary>
        /// Stored procedure entry point.
        /// </summary>
        /// <param name="clientVersion">Version of client code calling stored procedure.</param>
        /// <param name="databaseId">Database id.</param>
        /// <param name="count">Count of records in database.</param>
        /// <param name="startTime">Time that the oldest record occured.</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion, // varchar(20)
            int databaseId,
            out int count, // int
            // return value
            out DateTime startTime // datetime
            )
        {
            // The version is the only check made before connecting. No permission check on the
            // database id follows it here.
            CheckVersion(clientVersion);

            // initialize
            count = 0;
            // This starting value is SQL datetime's floor, 1753-01-01. DateTime.MinValue, year 1,
            // cannot be represented in a datetime output.
            startTime = SqlDateTime.MinValue.Value;

            try
            {
                // The id selects the audit store database. OldestRecordGet gets no inputs from
                // this code, only the two outputs below.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = StoredProcedure<AuditStoreDatabaseOldestRecordGet, Input, Output, Variables>.CreateCommand(conn, "OldestRecordGet", true))
                    {
                        // define output parameters
                        SqlParameter prm;

                        // @StartTime
                        prm = new SqlParameter("@StartTime", SqlDbType.DateTime);
                        // Declared as DateTime, so the time coming back has datetime precision,
                        // about 3 ms, not DateTime2 precision.
                        prm.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(prm);

                        // @Count
                        prm = new SqlParameter("@Count", SqlDbType.Int);
                        prm.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(prm);

                        // Output values exist only after execution completes, so both reads follow
                        // this call.
                        cmd.ExecuteNonQuery();

                        SqlHelper.GetValue(cmd, Variables.Count, ref count);
                        // StartTime is read through its Variables member, independent of the order
                        // @StartTime and @Count were added.
                        SqlHelper.GetValue(cmd, Variables.StartTime, ref startTime);
                    }
                }
            }
            catch (SqlException e)
            {
                // By the time this handler runs, the command and connection have been disposed
                // during unwinding. Non-SQL exceptions pass through.
                RaiseError(e);
            }
        }
    } // AuditStoreDatabaseOldestRecordGet
} // Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
