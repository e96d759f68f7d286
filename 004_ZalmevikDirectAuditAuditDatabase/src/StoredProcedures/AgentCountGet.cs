/*
 * Counts the agents tied to one collector SID and splits them into those heard from within their
 * own update interval and those not, returning both counts through output parameters. After the
 * client version check, one batch with two assigning SELECT statements runs through the SQL CLR
 * pipe, and the counts are read back from the command's output parameters. The Input, Output and
 * Variables types number the parameters alike: CollectorSid is 0, and the connected and
 * disconnected counts are 1 and 2.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class AgentCountGet : AuditDatabaseStoredProcedure<AgentCountGet, AgentCountGet.Input, AgentCountGet.Output, AgentCountGet.Variables>
    {
        #region Stored Procedure

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(
            string clientVersion,
            byte[] collectorSid,
            out int connectedCount,
            out int disconnectedCount)
        {
            CheckVersion(clientVersion);

            // Each agent is judged against its own UpdateInterval in seconds. With an interval of
            // 300, an agent last updated 300 seconds ago counts as connected and one last updated
            // 301 seconds ago counts as disconnected. A row with a NULL LastUpdateTime or
            // UpdateInterval makes both comparisons unknown, so that agent falls into neither
            // count.
            string sql = @" SELECT  @ConnectedCount  =  COUNT(  [Agent].[AuditMachineName]  ) " +

                // Did the agent send a message in the update interval? Then this agent was connected for this collector.
                @" FROM  [Agent]  WHERE  [Agent].[CollectorSid]  =  @CollectorSid  " +
                @" AND  DATEDIFF(second,  [Agent].[LastUpdateTime]  , GETUTCDATE())  <=  [Agent].[UpdateInterval] " +

                // Get the count of disconnected agents.
                @" SELECT  @DisconnectedCount  =  COUNT(  [Agent].[AuditMachineName]  )  FROM  [Agent]  WHERE  [Agent].[CollectorSid]  =  @CollectorSid " +

                // Did the agent fail to send a message in the update interval? Then this agent is disconnected for this collector.
                @" AND  DATEDIFF(second,  [Agent].[LastUpdateTime]  , GETUTCDATE())  >  [Agent].[UpdateInterval] ";

            using (SqlCommand commandCount = CreateCommand(sql))
            {
                SqlParameterCollection parameters = commandCount.Parameters;
                // The order here matches the Variables numbering, and the two output values filled
                // by the batch are read back by those enum values below.
                parameters.AddRange(new[]
                    {
                        InputParameter("@CollectorSid", typeof(byte[]), collectorSid),
                        OutputParameter("@ConnectedCount", SqlDbType.Int, 0),
                        OutputParameter("@DisconnectedCount", SqlDbType.Int, 0),
                    });

                // Run the commands
                SqlContext.Pipe.ExecuteAndSend(commandCount);

                // Get back the output values of the stored procedure.
                connectedCount = 0;
                // Both out parameters are set first because they must be definitely assigned
                // before they are passed by ref to GetValue.
                disconnectedCount = 0;

                SqlHelper.GetValue(commandCount, Variables.ConnectedCount, ref connectedCount);
                SqlHelper.GetValue(commandCount, Variables.DisconnectedCount, ref disconnectedCount);
            }

            return;
        }

        #endregion

        #region Input and Output

        public struct Input
        {
            [InputMapping(0)]
            public Byte[] CollectorSid;

            public Input(byte[] collectorSid)
            {
                CollectorSid = collectorSid;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Int)]
            public int ConnectedCount;

            [OutputMapping(2, SqlDbType.Int)]
            public int DisconnectedCount;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] CollectorSid = 0,

            [Variable(Direction.Output)] ConnectedCount = 1,

            [Variable(Direction.Output)] DisconnectedCount = 2,
        }

        #endregion
    }
}
