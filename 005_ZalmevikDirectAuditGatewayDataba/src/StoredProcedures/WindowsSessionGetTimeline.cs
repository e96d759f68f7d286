/*
 * Returns the timeline of a Windows session: its recorded window events in sequence order,
 * optionally narrowed to one module and one process id. After the version and replay permission
 * checks, the query is built from a fixed base plus optional filters and a final ORDER BY, then
 * run against the audit store chosen by auditDatabaseId. Output declares only the system time,
 * timestamp and event type of each row, not the other WashEvent columns.
 */
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /*
        Timeline record structure

        system_time     | BIGINT                | 8 bytes
        timestamp       | BIGINT                | 8 bytes
        event           | TINYINT               | 1 bytes
    */

    [System.Obsolete("19.35.0.0")]
    public class WindowsSessionGetTimeline : GatewayStoredProcedure<WindowsSessionGetTimeline, WindowsSessionGetTimeline.Input, WindowsSessionGetTimeline.Output, WindowsSessionGetTimeline.Variables>
    {
        #region StoredProcedure

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, System.Guid sessionId, int auditDatabaseId, string module, long pid)
        {
            // The version check runs first, before permission and database work.
            CheckVersion(clientVersion);

            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // Unlike the search procedures there is no text predicate, so every event of the
            // session passes unless a filter below is added.
            var sql = ToSql("SELECT", AllColumns, "FROM", typeof(WashEvent), "WITH (NOLOCK)",
                "WHERE", WashEvent.SessionId, "=", Variables.SessionId);

            // A null or empty module leaves the module unfiltered; otherwise rows must equal the
            // Module placeholder.
            if (!string.IsNullOrEmpty(module))
            {
                sql += ToSql("AND", WashEvent.Module, "=", Variables.Module);
            }

            // The value -1 disables the pid filter. With module 'x' and pid 42, the WHERE clause
            // tests the session, then the module, then the pid.
            if (pid != -1)
            {
                sql += ToSql("AND", WashEvent.Pid, "=", Variables.Pid);
            }

            // ORDER BY goes last, after whichever filters were appended, so the rows come back in
            // sequence-number order.
            sql += ToSql("ORDER BY", WashEvent.SequenceNumber);

            try
            {
                var connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, sql))
                    {
                        // All four values are bound through Parameters, whether or not their
                        // filters appear in the SQL text.
                        command.Parameters.AddRange(Parameters(new Input(
                            sessionId, auditDatabaseId, module, pid)));
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is passed to RaiseError; anything else propagates.
                RaiseError(exception);
            }
        }

        #endregion

        #region Types

        public struct Input
        {
            [InputMapping(0)]
            public System.Guid SessionId;

            [InputMapping(1)]
            public int AuditDatabaseId;

            [InputMapping(2)]
            public string Module;

            [InputMapping(3)]
            public long Pid;

            /// <summary>
            /// Assignment order differs from field order, which has no effect on the struct; the
            /// InputMapping indices fix the parameter order.
            /// </summary>
            public Input(System.Guid sessionId, int auditDatabaseId, string module, long pid)
            {
                this.AuditDatabaseId = auditDatabaseId;
                this.SessionId = sessionId;
                this.Module = module;
                this.Pid = pid;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(WashEvent), (int)WashEvent.SystemTime)]
            public long SystemTime;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.TimeStamp)]
            public long TimeStamp;

            /// <summary>
            /// Event is read as WashEventType, giving callers a typed event kind instead of the raw
            /// number used by the search procedures.
            /// </summary>
            [ColumnMapping(typeof(WashEvent), (int)WashEvent.Event)]
            public WashEventType Event;
        }

        #endregion

        #region Enums

        public enum Variables
        {
            [Variable(Direction.Input)] SessionId,

            [Variable(Direction.Input)] AuditDatabaseId,

            [Variable(Direction.Input)] Module,

            [Variable(Direction.Input)] Pid
        }

        #endregion
    }
}
