using System;
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Removes SQL Login to allow a collector to access this database.
    /// </summary>
    public class AuditStoreDatabaseCollectorAccountRemove : GatewayStoredProcedure<AuditStoreDatabaseCollectorAccountRemove, AuditStoreDatabaseCollectorAccountRemove.Input, AuditStoreDatabaseCollectorAccountRemove.Output, AuditStoreDatabaseCollectorAccountRemove.Variables>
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
            /// @UserName - user name.
            /// </summary>
            [InputMapping(1)]
            public string UserName;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="databaseId">Database id.</param>
            /// <param name="username">User name.</param>
            public Input(int databaseId, string username)
            {
                // Field order mirrors InputMapping 0 and 1. Count is OutputMapping 2, the next
                // Variables member, so a new input placed before Count moves its index.
                DatabaseId = databaseId;
                UserName = username;
            }
        }

        /// <summary>
        /// Output variables.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// @Count - the number of logins removed.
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
            /// @DatabaseId - database id.
            /// </summary>
            [Variable(Direction.Input)]
            DatabaseId,

            /// <summary>
            /// @UserName - user name.
            /// </summary>
            [Variable(Direction.Input)]
            UserName,

            /// <summary>
            /// @Count - the number of logins removed.
            /// </summary>
            [Variable(Direction.Output)]
            Count,
        };

        /// <summary>
        /// Stored procedure entry point.
        /// </summary>
        /// <param name="clientVersion">Version of client code calling stored procedure.</param>
        /// <param name="databaseId">Database id.</param>
        /// <param name="username">User name.</param>
        /// <param name="count">Count of logins removed.</param>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion, // varchar(20)
            int databaseId, // int
            string username, // nvarchar(128)
            out int count // int
            )
        {
            // The version string is outside the Variables numbering, which begins at DatabaseId.
            CheckVersion(clientVersion);
            
            // The same per-database login permission guards both adding and removing collector
            // accounts. It is checked before the database is resolved to a connection.
            if (!CanManageAuditStoreDatabaseSQLLogin(databaseId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseCollectorAccountRemove stored procedure.");
            }
            
            // initialize
            count = 0;

            // count was assigned before the try to satisfy C#'s rule that an out parameter is set
            // on every exit path.
            try
            {
                // Only the user name travels to CollectorAccountRemove. The id is used up here in
                // choosing the target database.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = StoredProcedure<AuditStoreDatabaseCollectorAccountRemove, Input, Output, Variables>.CreateCommand(conn, "CollectorAccountRemove", true))
                    {
                        cmd.Parameters.Add(new SqlParameter("@UserName", username));

                        // define output parameters
                        SqlParameter prm;

                        // @Count
                        prm = new SqlParameter("@Count", SqlDbType.Int);
                        // Output direction is what brings the procedure's value for @Count back
                        // into this parameter.
                        prm.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(prm);

                        cmd.ExecuteNonQuery();

                        // This read is valid only after ExecuteNonQuery returns, because output
                        // parameters are populated when execution completes.
                        SqlHelper.GetValue(cmd, Variables.Count, ref count);
                    }
                }
            }
            catch (SqlException e)
            {
                // The connection and command are disposed while the exception unwinds, before this
                // handler runs. Exceptions other than SqlException are not caught here.
                RaiseError(e);
            }
        }
    } // AuditStoreDatabaseCollectorAccountRemove
} // Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
