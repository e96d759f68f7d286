/*
 * Counts collectors as connected or disconnected according to how long ago each last reported. One
 * batch runs two aggregates over the Collector table. Each compares the seconds between
 * LastUpdateTime and the current UTC time with that row's UpdateInterval, and both counts come
 * back through output variables. The class is marked obsolete, and CollectorCountGetV2 performs
 * the same split with a doubled threshold.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Principal;

    using Microsoft.SqlServer.Server;

    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;

    [Obsolete("19.92.0.0")]
    public class CollectorCountGet : AuditDatabaseStoredProcedure<CollectorCountGet, CollectorCountGet.Input, CollectorCountGet.Output, CollectorCountGet.Variables>
    {
        public struct Input { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, out int connectedCount, out int disconnectedCount)
        {
            CheckVersion(clientVersion);

            // With UpdateInterval 60, a collector last seen 45 seconds ago counts as connected and
            // one seen 90 seconds ago counts as disconnected. A row with a NULL LastUpdateTime
            // makes DATEDIFF NULL and lands in neither count, and COUNT skips NULL CollectorName
            // values.
            var sql = Build(
                "SELECT", Variables.ConnectedCount, "=", "COUNT(", Collector.CollectorName, ")",
                "FROM", typeof(Collector),
                "WHERE", "DATEDIFF(second,", Collector.LastUpdateTime, ", GETUTCDATE())", "<=", Collector.UpdateInterval,
                "SELECT", Variables.DisconnectedCount, "=", "COUNT(", Collector.CollectorName, ")",
                "FROM", typeof(Collector),
                "WHERE", "DATEDIFF(second,", Collector.LastUpdateTime, ", GETUTCDATE())", ">", Collector.UpdateInterval
            );

            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(default(Input)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Both out parameters must be assigned before they can be passed by ref.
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
