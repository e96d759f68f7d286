using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Get a list of connected agents.
    /// </summary>
    public class AuditStoreDatabaseConnectedAgentList
        : GatewayStoredProcedure<
            AuditStoreDatabaseConnectedAgentList,
            AuditStoreDatabaseConnectedAgentList.Input,
            AuditStoreDatabaseConnectedAgentList.Output,
            AuditStoreDatabaseConnectedAgentList.Variables>
    {
        /// <summary>Get a list of connected agents.</summary>
        /// <param name="clientVersion">The version of the assembly invoking this stored procedure.</param>
        /// <param name="databaseId">ID of the Audit Store database.</param>
        /// <param name="agentType">Type of agent: 0 - Collector, 1 - Audited Machine.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int databaseId,
            int agentType)
        {
            // Only the version is checked here; listing connected agents makes no permission call.
            CheckVersion(clientVersion);

            // Only SqlException is handed to RaiseError; other exceptions propagate unchanged.
            try
            {
                // databaseId selects the audit store and is not forwarded. agentType is the only
                // value sent.
                string connectionString = GetAuditStoreDatabaseConnectionString(databaseId);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // agentType is forwarded as given. Values other than 0 and 1 are not rejected
                    // here and are left to the remote procedure.
                    using (SqlCommand linkedCommand = CreateCommand(conn, "ConnectedAgentList", true))
                    {
                        // @AgentType
                        linkedCommand.Parameters.Add(new SqlParameter("@AgentType", agentType));

                        // execute
                        Execute(linkedCommand);
                    }
                }
            }
            catch (SqlException sqlError)
            {
                // No out parameters exist, so nothing needs a default value on the error path.
                RaiseError(sqlError);
            }
        }

        /// <summary>Input arguments for the stored procedure</summary>
        public struct Input
        {
            /// <summary>ID of the Audit Store database.</summary>
            [InputMapping(0)]
            public int DatabaseId;

            /// <summary>Type of agent: 0 - Collector, 1 - Audited Machine.</summary>
            [InputMapping(1)]
            public int AgentType;

            /// <summary>Input arguments for the stored procedure</summary>
            /// <param name="databaseId">ID of the Audit Store database.</param>
            /// <param name="agentType">Type of agent: 0 - Collector, 1 - Audited Machine.</param>
            public Input(int databaseId, int agentType)
            {
                // InputMapping 0 and 1 follow databaseId and agentType in the StoredProcedure
                // signature.
                this.DatabaseId = databaseId;
                this.AgentType = agentType;
            }
        }

        /// <summary>Output arguments for the stored procedure</summary>
        public struct Output
        {
            /// <summary>SID of the agent.</summary>
            [ColumnMapping]
            public byte[] AgentSid;
        }

        /// <summary>Local variable names</summary>
        public enum Variables
        {
            /// <summary>ID of the Audit Store database.</summary>
            [Variable(Direction.Input)]
            DatabaseId,

            /// <summary>Type of agent: 0 - Collector, 1 - Audited Machine.</summary>
            [Variable(Direction.Input)]
            AgentType,
        }
    }
}
