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
    /// Get information for each agent.
    /// </summary>
    public class AuditStoreDatabaseAgentListV2_1
        : GatewayStoredProcedure<
            AuditStoreDatabaseAgentListV2_1,
            AuditStoreDatabaseAgentListV2_1.Input,
            AuditStoreDatabaseAgentListV2_1.Output,
            AuditStoreDatabaseAgentListV2_1.Variables>
    {
        /// <summary>Get agent information, including the agent version.</summary>
        /// <param name="clientVersion">The Version of the assembly invoking this stored procedure</param>
        /// <param name="databaseId">ID of the Audit Store database.</param>
        /// <param name="collectorSid">SID of the Collector.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int databaseId,
            byte[] collectorSid)
        {
            // Only the version is checked before reading. Unlike the account and agent-remove
            // procedures, no permission call is made here.
            CheckVersion(clientVersion);

            // Only SqlException is handed to RaiseError; any other exception propagates unchanged.
            try
            {
                // databaseId picks which audit store to read and is not forwarded. collectorSid is
                // the only value sent to the remote procedure.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // The connection stays open while Execute runs and is closed by the using
                    // block afterward, even on failure.
                    conn.Open();
                    // Calls AgentListV2_1, whose rows are described by Output. Output differs from
                    // AgentList's only by the extra AgentVersion column, so the two must stay
                    // aligned with their remote procedures.
                    using (SqlCommand linkedCommand = CreateCommand(conn, "AgentListV2_1", true))
                    {
                        // @CollectorSid
                        linkedCommand.Parameters.Add(new SqlParameter("@CollectorSid", collectorSid));

                        // execute
                        Execute(linkedCommand);
                    }
                }
            }
            catch (SqlException sqlError)
            {
                // No out parameters exist here, so nothing needs a default value on the error
                // path.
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
                // InputMapping 0 and 1 follow databaseId and collectorSid in the StoredProcedure
                // signature. A null collectorSid leaves the SqlParameter value null, which
                // SqlClient sends as a default rather than as SQL NULL.
                this.DatabaseId = databaseId;
                this.CollectorSid = collectorSid;
            }
        }

        /// <summary>Output arguments for the stored procedure</summary>
        public struct Output
        {
            /// <summary>SID of the agent.</summary>
            [ColumnMapping]
            public byte[] AgentSid;

            /// <summary>Hostname of the agent machine.</summary>
            [ColumnMapping]
            public string AuditMachineName;

            /// <summary>IP address of the agent machine.</summary>
            [ColumnMapping]
            public string IPAddress;

            /// <summary>Agent update interval in seconds.</summary>
            [ColumnMapping]
            public int UpdateInterval;

            /// <summary>Agent startup time.</summary>
            [ColumnMapping]
            public DateTime StartupTime;

            /// <summary>Time of the latest update.</summary>
            [ColumnMapping]
            public DateTime LastUpdateTime;

            /// <summary>Current time of Collector machine.</summary>
            [ColumnMapping]
            public DateTime CurrentTime;

            /// <summary>Agent state.</summary>
            [ColumnMapping]
            public AgentState State;

            /// <summary>Message describing agent state in detail.</summary>
            [ColumnMapping]
            public string StateDescription;

            /// <summary>Type of agent.</summary>
            [ColumnMapping]
            public AgentType AgentType;

            /// <summary>Version of agent</summary>
            [ColumnMapping]
            public string AgentVersion;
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
        }
    }
}
