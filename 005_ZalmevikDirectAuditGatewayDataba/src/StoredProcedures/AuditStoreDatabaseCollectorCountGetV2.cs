/*
 * Fetches the connected and disconnected collector counts of one audit store database through its
 * CollectorCountGetV2 procedure. After the version check, both outputs are zeroed. The method
 * opens a connection chosen by database id, adds two Int output parameters, executes, and reads
 * each value back into its out argument. Input, Output and Variables map the database id and the
 * two counts onto numbered variable slots.
 */
using System.Data;
using System.Data.Sql;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure to get how many collectors connect to gateway now and how many collectors disconnected from
    /// the gateway for specified database.
    /// </summary>
    public class AuditStoreDatabaseCollectorCountGetV2 :
        GatewayStoredProcedure<AuditStoreDatabaseCollectorCountGetV2, AuditStoreDatabaseCollectorCountGetV2.Input, AuditStoreDatabaseCollectorCountGetV2.Output, AuditStoreDatabaseCollectorCountGetV2.Variables>
    {
        [StoredProcedureAttribute(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user"   // any login with execute permission can execute this procedure
        )]
        public static void StoredProcedure(
           string clientVersion,
           int databaseId,
           out int connectedCount,
           out int disconnectedCount
        )
        {
            CheckVersion(clientVersion);
            // Setting the outputs before the try satisfies C# definite assignment for out
            // parameters on every return path, and it leaves zeros if the call fails.
            connectedCount = 0;
            disconnectedCount = 0;
            try
            {
                string connString = GetAuditStoreDatabaseConnectionString(databaseId);

                //execute the store procedure to get collector's count
                using (SqlConnection conn = new SqlConnection(connString))
                {
                    conn.Open();
                    using (SqlCommand command = CreateCommand(conn, "CollectorCountGetV2", true))
                    {
                        // The parameter names match the Variables members used in the later
                        // GetValue calls.
                        SqlParameter parameter = new SqlParameter("@ConnectedCount", SqlDbType.Int);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);
                        parameter = new SqlParameter("@DisconnectedCount", SqlDbType.Int);
                        parameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(parameter);

                        //execute store procedure
                        command.ExecuteNonQuery();

                        //set return values
                        SqlHelper.GetValue<int>(command, Variables.ConnectedCount, ref connectedCount);
                        // Both reads run after ExecuteNonQuery, because output parameter values
                        // become available only after execution completes.
                        SqlHelper.GetValue<int>(command, Variables.DisconnectedCount, ref disconnectedCount);
                    }
                }
            }
            catch (SqlException e)
            {
                // A SqlException from connecting, opening or executing is passed to RaiseError.
                // Other exception types are not caught.
                RaiseError(e);
            }
        }

        public struct Input
        {
            [InputMapping((int)Variables.DatabaseId)]
            public int DatabaseId;

            public Input(int databaseId)
            {
                DatabaseId = databaseId;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.ConnectedCount, SqlDbType.Int)]
            public int ConnectedCount;

            [OutputMapping((int)Variables.DisconnectedCount, SqlDbType.Int)]
            public int DisconnectedCount;
        }

        /// <summary>
        /// The values 0 to 2 come from declaration order and are cast to int by the mapping
        /// attributes, so inserting a member shifts the later slots.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            DatabaseId,

            [Variable(Direction.Output)]
            ConnectedCount,

            [Variable(Direction.Output)]
            DisconnectedCount,
        }

    }
}
