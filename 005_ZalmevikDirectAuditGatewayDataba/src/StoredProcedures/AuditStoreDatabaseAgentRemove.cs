using System;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Transactions;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Remove agent and all related.
    /// </summary>
    public class AuditStoreDatabaseAgentRemove
        : GatewayStoredProcedure<
            AuditStoreDatabaseAgentRemove,
            AuditStoreDatabaseAgentRemove.Input,
            AuditStoreDatabaseAgentRemove.Output,
            AuditStoreDatabaseAgentRemove.Variables>
    {
        /// <summary>Remove agent and all related.</summary>
        /// <param name="clientVersion">The version of the assembly invoking this stored procedure.</param>
        /// <param name="databaseId">ID of the Audit Store database.</param>
        /// <param name="agentSid">SID of the agent.</param>
        /// <param name="collectorSid">SID of the Collector.</param>
        /// <param name="count">Always return 1.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int databaseId,
            byte[] agentSid,
            byte[] collectorSid,
            out int count)
        {
            // The version check runs before the permission check and before any connection, so a
            // refused client never reaches the audit store.
            CheckVersion(clientVersion);

            // Either right is enough. The general right to manage audited machines, or the right
            // on this one audit store, lets the caller remove the machine. The per-database check
            // is skipped when the general one holds.
            if (!CanManageAuditedMachine && !CanManageAuditStoreDatabaseAuditedMachine(databaseId))
            {
                RaiseUnauthorizedException(
                    "You have no permission to execute AuditStoreDatabaseAgentRemove stored procedure.");
            }

            // Assigned before the try because the catch branch never assigns this out parameter,
            // which leaves 0 there.
            count = 0;

            try
            {
                // databaseId only selects the audit store and is not forwarded. Both SIDs are sent
                // to the remote procedure.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // Forwards to AgentRemove with the agent SID and the collector SID. Parameter
                    // names must match that procedure's.
                    using (SqlCommand linkedCommand = CreateCommand(conn, "AgentRemove", true))
                    {
                        // @AgentSid
                        linkedCommand.Parameters.Add(new SqlParameter("@AgentSid", agentSid));

                        // @CollectorSid
                        linkedCommand.Parameters.Add(new SqlParameter("@CollectorSid", collectorSid));

                        // @Count
                        SqlParameter countParameter = new SqlParameter(
                            "@Count",
                            System.Data.SqlDbType.Int);
                        // Without the Output direction the remote count could not be read back
                        // after execution.
                        countParameter.Direction = System.Data.ParameterDirection.Output;
                        linkedCommand.Parameters.Add(countParameter);

                        // execute
                        linkedCommand.ExecuteNonQuery();

                        // output variables
                        SqlHelper.GetValue(linkedCommand, Variables.Count, ref count);
                    }
                }
            }
            catch (SqlException sqlError)
            {
                // If RaiseError returns, count keeps the 0 set before the try.
                RaiseError(sqlError);
            }
        }

        /// <summary>Input arguments for the stored procedure</summary>
        public struct Input
        {
            /// <summary>ID of the Audit Store database.</summary>
            [InputMapping(0)]
            public int DatabaseId;

            /// <summary>SID of the agent.</summary>
            [InputMapping(1)]
            public byte[] AgentSid;

            /// <summary>SID of the collector.</summary>
            [InputMapping(2)]
            public byte[] CollectorSid;

            /// <summary>Input arguments for the stored procedure</summary>
            /// <param name="databaseId">ID of the Audit Store database.</param>
            /// <param name="agentSid">SID of the agent.</param>
            /// <param name="collectorSid">SID of the collector.</param>
            public Input(int databaseId, byte[] agentSid, byte[] collectorSid)
            {
                // InputMapping 0 to 2 follow databaseId, agentSid and collectorSid in the
                // StoredProcedure signature, and Output.Count takes index 3 after them.
                this.DatabaseId = databaseId;
                this.AgentSid = agentSid;
                this.CollectorSid = collectorSid;
            }
        }

        /// <summary>Output arguments for the stored procedure</summary>
        public struct Output
        {
            /// <summary>Always return 1.</summary>
            [OutputMapping(3, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>Local variable names</summary>
        public enum Variables
        {
            /// <summary>ID of the Audit Store database.</summary>
            [Variable(Direction.Input)]
            DatabaseId,

            /// <summary>SID of the agent.</summary>
            [Variable(Direction.Input)]
            AgentSid,

            /// <summary>SID of the collector.</summary>
            [Variable(Direction.Input)]
            CollectorSid,

            /// <summary>Always return 1.</summary>
            [Variable(Direction.Output)]
            Count,
        }
    }
}
