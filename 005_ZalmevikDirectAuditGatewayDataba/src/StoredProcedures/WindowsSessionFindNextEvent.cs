/*
 * Finds the first recorded window event in a Windows session that matches a full-text phrase at or
 * after a given timestamp, optionally narrowed to one module and one process id. After the client
 * version and replay permission checks, the query text is assembled in pieces: a fixed base, the
 * optional module and pid filters, then the timestamp bound, the CONTAINS phrase and the ordering.
 * The finished text runs against the audit store chosen by auditDatabaseId. Input supplies
 * parameter values, Variables names the placeholders and Output maps the single returned row.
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
        Window message record structure
        -----------------------------------------------------

        session_id      | CHAR(32)              | 32 bytes
        sequence_number | INT                   | 4 bytes
        system_time     | BIGINT                | 8 bytes
        timestamp       | BIGINT                | 8 bytes
        event           | TINYINT               | 1 bytes

        pid             | INT                   | 4 bytes
        window_id       | BIGINT                | 8 bytes
        module          | NVARCHAR(MAX)         | 0..? bytes

        x               | SHORT                 | 2 bytes
        y               | SHORT                 | 2 bytes
        width           | SHORT                 | 2 bytes
        height          | SHORT                 | 2 bytes
    */

    [System.Obsolete("19.35.0.0")]
    public class WindowsSessionFindNextEvent : GatewayStoredProcedure<WindowsSessionFindNextEvent, WindowsSessionFindNextEvent.Input, WindowsSessionFindNextEvent.Output, WindowsSessionFindNextEvent.Variables>
    {
        #region StoredProcedure

        /// <summary>
        /// SqlProcedure registers the method under this name through SQL Server's CLR integration.
        /// </summary>
        [SqlProcedure(Name = "WindowsSessionFindNextEvent")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, System.Guid sessionId, int auditDatabaseId,
            string matchingText, long startFrom, string module, long pid)
        {
            // The version check runs before the permission check and before any SQL is assembled.
            CheckVersion(clientVersion);

            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // TOP(1) together with the ORDER BY added last returns at most one row: the
            // lowest-sequence event passing every filter, or no row when nothing matches.
            var sql = ToSql("SELECT TOP(1)", AllColumns, "FROM", typeof(WashEvent), "WITH (NOLOCK)",
                "WHERE", WashEvent.SessionId, "=", Variables.SessionId);

            // A null or empty module means no module filter; any other value adds an equality test
            // against the Module placeholder.
            if (!string.IsNullOrEmpty(module))
            {
                sql += ToSql("AND", WashEvent.Module, "=", Variables.Module);
            }
            // The value -1 means every process; any other pid, including 0, adds an equality test.
            // With an empty module and pid 1234, only the pid condition is appended.
            if (pid != -1)
            {
                sql += ToSql("AND", WashEvent.Pid, "=", Variables.Pid);
            }
            // This tail is appended whatever filters came before, and each piece starts with AND,
            // so it always joins onto the base WHERE. Rows must have timestamp >= startFrom and
            // contain the escaped phrase. Example: matches at sequence 10 (timestamp 4000), 11
            // (5200) and 12 (6000) with startFrom 5000 give sequence 11. The ordering is by
            // sequence number, not by timestamp.
            sql += ToSql("AND", WashEvent.TimeStamp, ">=", Variables.StartFrom,
                "AND", "CONTAINS(", WashEvent.Text, ", '\"" + StringPredicate.EscapeContainsString(matchingText) + "\"')",
                "ORDER BY", WashEvent.SequenceNumber);

            try
            {
                // The connection targets the audit store for auditDatabaseId; the using blocks
                // dispose the connection and command on both success and failure.
                var connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, sql))
                    {
                        // All six values are bound in InputMapping order, including module and pid
                        // when their filters were left out of the text.
                        command.Parameters.AddRange(Parameters(new Input(
                            sessionId, auditDatabaseId, matchingText, startFrom, module, pid)));
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException goes to RaiseError; other exception types propagate unchanged.
                RaiseError(exception);
            }
        }

        #endregion

        #region Types

        /// <summary>
        /// The fields mirror the procedure arguments after clientVersion, in InputMapping order 0
        /// to 5.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public System.Guid SessionId;

            [InputMapping(1)]
            public int AuditDatabaseId;

            [InputMapping(2)]
            public string MatchingText;

            [InputMapping(3)]
            public long StartFrom;
            
            [InputMapping(4)]
            public string Module;

            /// <summary>
            /// Pid is a long to match the procedure argument, while Output reads the pid column as
            /// an int.
            /// </summary>
            [InputMapping(5)]
            public long Pid;

            public Input(System.Guid sessionId, int auditDatabaseId, string matchngText, long startFrom,
                string module, long pid)
            {
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
                this.MatchingText = matchngText;
                this.StartFrom = startFrom;
                this.Module = module;
                this.Pid = pid;
            }
        }

        /// <summary>
        /// The mapped columns are the same as in the full search procedure, but TOP(1) limits the
        /// result to one row at most.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(WashEvent), (int)WashEvent.SessionId)]
            public System.Guid SessionId;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.SequenceNumber)]
            public int SequenceNumber;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.SystemTime)]
            public long SystemTime;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.TimeStamp)]
            public long TimeStamp;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.Event)]
            public int Event;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.Pid)]
            public int Pid;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.WindowId)]
            public long WindowId;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.Module)]
            public string Module;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.Text)]
            public string Text;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.X)]
            public int X;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.Y)]
            public int Y;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.Width)]
            public int Width;

            [ColumnMapping(typeof(WashEvent), (int)WashEvent.Height)]
            public int Height;
        }

        #endregion

        #region Enums

        /// <summary>
        /// StartFrom and SessionId always appear in the SQL; Module and Pid appear only when their
        /// filters are appended.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)] SessionId,

            [Variable(Direction.Input)] AuditDatabaseId,

            [Variable(Direction.Input)] MatchingText,

            [Variable(Direction.Input)] StartFrom,

            [Variable(Direction.Input)] Module,

            [Variable(Direction.Input)] Pid
        }

        #endregion
    }
}
