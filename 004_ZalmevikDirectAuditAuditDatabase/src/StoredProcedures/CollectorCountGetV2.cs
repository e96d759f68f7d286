/*
 * Splits collectors into connected and disconnected counts like CollectorCountGet, but allows
 * twice each collector's UpdateInterval before one counts as disconnected. The SQL is a fixed
 * string rather than built from fragments. The two output parameters are added by name, so
 * @ConnectedCount and @DisconnectedCount in that string carry the same names as the Variables
 * members through which the values are read back.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Principal;

    using Microsoft.SqlServer.Server;

    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;

    public class CollectorCountGetV2 : AuditDatabaseStoredProcedure<CollectorCountGetV2, CollectorCountGetV2.Input, CollectorCountGetV2.Output, CollectorCountGetV2.Variables>
    {
        public struct Input { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, out int connectedCount, out int disconnectedCount)
        {
            CheckVersion(clientVersion);

            // With UpdateInterval 60 the cutoff is 120 seconds, so a collector last seen 90
            // seconds ago counts as connected and one seen 130 seconds ago as disconnected. A NULL
            // LastUpdateTime or UpdateInterval makes the comparison unknown, so that row joins
            // neither count.
            string sql =  @" SELECT  @ConnectedCount  =  COUNT(  [Collector].[CollectorName]  )  FROM  [Collector]  WHERE  DATEDIFF(second,  [Collector].[LastUpdateTime]  , GETUTCDATE())  <=  [Collector].[UpdateInterval]   * 2  SELECT  @DisconnectedCount  =  COUNT(  [Collector].[CollectorName]  )  FROM  [Collector]  WHERE  DATEDIFF(second,  [Collector].[LastUpdateTime]  , GETUTCDATE())  >  [Collector].[UpdateInterval]   * 2 ";

            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(
                        new [] {
                            OutputParameter("@ConnectedCount", SqlDbType.Int, 0),
                            OutputParameter("@DisconnectedCount", SqlDbType.Int, 0)
						}
					);
                SqlContext.Pipe.ExecuteAndSend(command);
                // Both out parameters must be assigned before the by-ref reads.
                connectedCount = 0;
                disconnectedCount = 0;
                SqlHelper.GetValue(command, Variables.ConnectedCount, ref connectedCount);
                SqlHelper.GetValue(command, Variables.DisconnectedCount, ref disconnectedCount);
            }
        }

        public struct Output
        {
            [OutputMapping(0, SqlDbType.Int)]
            public int ConnectedCount;

            [OutputMapping(1, SqlDbType.Int)]
            public int DisconnectedCount;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            ConnectedCount,

            [Variable(Direction.Output)]
            DisconnectedCount
        }
    }
}
