using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Get information for each agent.
    /// </summary>
    public class AuditStoreDatabaseAgentList
        : GatewayStoredProcedure<
            AuditStoreDatabaseAgentList,
            AuditStoreDatabaseAgentList.Input,
            AuditStoreDatabaseAgentList.Output,
            AuditStoreDatabaseAgentList.Variables>
    {
        /// <summary>Get agent information.</summary>
        /// <param name="clientVersion">The Version of the assembly invoking this stored procedure</param>
        /// <param name="databaseId">ID of the Audit Store database.</param>
        /// <param name="collectorSid">SID of the Collector.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int databaseId,
            byte[] collectorSid)
        {
            // Only the version is checked here; listing agents makes no permission call before the
            // audit store is read.
            CheckVersion(clientVersion);

            // Only SqlException is passed to RaiseError; other exceptions propagate unchanged.
            try
            {
                // databaseId selects the audit store to connect to and is not sent. Only
                // collectorSid reaches the remote procedure.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // Calls AgentList, whose rows lack the AgentVersion column that AgentListV2_1
                    // returns. Output here must therefore not list that field.
                    using (SqlCommand linkedCommand = CreateCommand(conn, "AgentList", true))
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
                // signature.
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
