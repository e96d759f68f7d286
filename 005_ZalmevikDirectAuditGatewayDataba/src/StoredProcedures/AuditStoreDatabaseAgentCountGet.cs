using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Get the count of connected and disconnected agents.
    /// </summary>
    public class AuditStoreDatabaseAgentCountGet
        : GatewayStoredProcedure<
            AuditStoreDatabaseAgentCountGet,
            AuditStoreDatabaseAgentCountGet.Input,
            AuditStoreDatabaseAgentCountGet.Output,
            AuditStoreDatabaseAgentCountGet.Variables>
    {
        /// <summary>Get the count of connected and disconnected agents.</summary>
        /// <param name="clientVersion">The version of the assembly invoking this stored procedure.</param>
        /// <param name="databaseId">ID of the Audit Store database.</param>
        /// <param name="collectorSid">SID of the Collector.</param>
        /// <param name="connectedCount">(output) Number of connected agents</param>
        /// <param name="disconnectedCount">(output) Number of disconnected agents</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int databaseId,
            byte[] collectorSid,
            out int connectedCount,
            out int disconnectedCount)
        {
            // Only the version is checked; counting agents makes no permission call before the
            // audit store is read.
            CheckVersion(clientVersion);

            // Both out parameters need a value on every path, including the catch branch that
            // assigns neither. The caller therefore sees 0 and 0 there.
            connectedCount = 0;
            disconnectedCount = 0;

            // Only SqlException is handed to RaiseError; other exceptions propagate unchanged.
            try
            {
                // databaseId selects the audit store and is not forwarded. Only collectorSid goes
                // in, and two counts come back.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // Forwards to AgentCountGet. The two output parameter names must match that
                    // procedure's.
                    using (SqlCommand linkedCommand = CreateCommand(conn, "AgentCountGet", true))
                    {
                        // @CollectorSid
                        linkedCommand.Parameters.Add(new SqlParameter("@CollectorSid", collectorSid));

                        // @ConnectedCount
                        SqlParameter connectedCountParameter = new SqlParameter(
                            "@ConnectedCount",
                            System.Data.SqlDbType.Int);
                        // Both count parameters must be marked Output, or their values could not
                        // be read after the call.
                        connectedCountParameter.Direction = System.Data.ParameterDirection.Output;
                        linkedCommand.Parameters.Add(connectedCountParameter);

                        // @DisconnectedCount
                        SqlParameter disconnectedCountParameter = new SqlParameter(
                            "@DisconnectedCount",
                            System.Data.SqlDbType.Int);
                        disconnectedCountParameter.Direction = System.Data.ParameterDirection.Output;
                        linkedCommand.Parameters.Add(disconnectedCountParameter);

                        // execute
                        linkedCommand.ExecuteNonQuery();

                        // output variables
                        SqlHelper.GetValue(linkedCommand, Variables.ConnectedCount, ref connectedCount);
                        // Both counts are read only after ExecuteNonQuery has returned, since
                        // output values are filled in when the command completes.
                        SqlHelper.GetValue(linkedCommand, Variables.DisconnectedCount, ref disconnectedCount);
                    }
                }
            }
            catch (SqlException sqlError)
            {
                // If RaiseError returns, both counts keep the 0 assigned before the try.
                RaiseError(sqlError);
            }
        }

        /// <summary>Input arguments for the stored procedure</summary>
        public struct Input
        {
            /// <summary>ID of the Audit Store database.</summary>
            [InputMapping(0)]
            public int DatabaseId;

            /// <summary>SID of the Collector.</summary>
            [InputMapping(1)]
            public byte[] CollectorSid;

            /// <summary>Input arguments for the stored procedure</summary>
            /// <param name="databaseId">ID of the Audit Store database.</param>
            /// <param name="collectorSid">SID of the Collector.</param>
            public Input(int databaseId, byte[] collectorSid)
            {
                // InputMapping 0 and 1 follow databaseId and collectorSid, and the two counts take
                // OutputMapping 2 and 3 in the same order as the signature.
                this.DatabaseId = databaseId;
                this.CollectorSid = collectorSid;
            }
        }

        /// <summary>Output arguments for the stored procedure</summary>
        public struct Output
        {
            /// <summary>(output) Number of connected agents</summary>
            [OutputMapping(2, System.Data.SqlDbType.Int)]
            public int ConnectedCount;

            /// <summary>(output) Number of disconnected agents</summary>
            [OutputMapping(3, System.Data.SqlDbType.Int)]
            public int DisconnectedCount;
        }

        /// <summary>Local variable names</summary>
        public enum Variables
        {
            /// <summary>ID of the Audit Store database.</summary>
            [Variable(Direction.Input)]
            DatabaseId,

            /// <summary>SID of the Collector.</summary>
            [Variable(Direction.Input)]
            CollectorSid,

            /// <summary>(output) Number of connected agents</summary>
            [Variable(Direction.Output)]
            ConnectedCount,

            /// <summary>(output) Number of disconnected agents</summary>
            [Variable(Direction.Output)]
            DisconnectedCount,
        }
    }
}
