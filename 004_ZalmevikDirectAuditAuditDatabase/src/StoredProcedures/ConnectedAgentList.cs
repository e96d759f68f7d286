/*
 * Sends the SIDs of the agents of one agent type that reported within their own update interval
 * back to the caller as a result set. After the version check, a single parameterized SELECT runs
 * through the SQL CLR pipe, so its rows go straight to the client and nothing comes back through
 * output parameters. The Output struct describes that one AgentSid column.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class ConnectedAgentList :
        AuditDatabaseStoredProcedure<ConnectedAgentList, ConnectedAgentList.Input,
            ConnectedAgentList.Output,
            ConnectedAgentList.Variables>
    {
        #region Stored Procedure

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(
            string clientVersion,
            int agentType)
        {
            CheckVersion(clientVersion);

            // Each agent is judged against its own UpdateInterval in seconds. With an interval of
            // 60, an agent last seen 60 seconds ago is listed and one last seen 61 seconds ago is
            // not. Rows with a NULL time or interval are never listed, because the comparison is
            // unknown.
            string sql =
                @" SELECT  [Agent].[AgentSid]  FROM  [Agent]  WHERE  [Agent].[AgentType]  =  @AgentType " +

                // Did this agent send a message within its update interval? Then it is still connected.
                @" AND  DATEDIFF(second,  [Agent].[LastUpdateTime]  , GETUTCDATE()) <=  [Agent].[UpdateInterval] ";

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlParameterCollection parameters = command.Parameters;
                parameters.AddRange(new[]
                    {
                        InputParameter("@AgentType", typeof (int), agentType),
                    });

                // Run the commands
                SqlContext.Pipe.ExecuteAndSend(command);
            }

            return;
        }

        #endregion

        #region Input and Output

        public struct Input
        {
            [InputMapping(0)]
            public int AgentType;

            public Input(int agentType)
            {
                AgentType = agentType;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof (Agent), (int) (Agent.AgentSid))]
            public Byte[] AgentSid;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] AgentType = 0,
        }

        #endregion
    }
}
