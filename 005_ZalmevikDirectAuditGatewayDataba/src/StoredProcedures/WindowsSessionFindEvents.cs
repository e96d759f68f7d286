/*
 * Runs a full-text search over one Windows session's recorded window events and streams back every
 * matching event row in sequence order. The client version is checked first, then replay
 * permission on the session in the given audit database. Only after both does the procedure build
 * the query, open a connection to that audit store and execute it. Input carries the values bound
 * as command parameters, Variables names the placeholders the SQL text refers to, and Output maps
 * each WashEvent column to a field of the returned rows.
 */
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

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
    public class WindowsSessionFindEvents : GatewayStoredProcedure<WindowsSessionFindEvents, WindowsSessionFindEvents.Input, WindowsSessionFindEvents.Output, WindowsSessionFindEvents.Variables>
    {
        #region StoredProcedure

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, System.Guid sessionId, int auditDatabaseId, string matchingText)
        {
            // The version check comes first, so an incompatible client is turned away before any
            // permission lookup or database work.
            CheckVersion(clientVersion);

            // Permission is checked against the exact session and audit database the caller named,
            // before any SQL is built or any connection opened.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // Only the session id is a placeholder here; the search text goes through
            // StringPredicate.EscapeContainsString and is spliced into a double-quoted CONTAINS
            // phrase literal. NOLOCK reads without taking shared locks, so rows still being
            // written can show up. For matchingText 'save file', if escaping leaves it unchanged,
            // the predicate reads CONTAINS(text, '"save file"'), a phrase search, and the matching
            // rows come back ordered by sequence number.
            var sql = Build("SELECT", AllColumns, "FROM", typeof(WashEvent), "WITH (NOLOCK)",
                "WHERE", WashEvent.SessionId, "=", Variables.SessionId, "AND",
                "CONTAINS(", WashEvent.Text, ", '\"" + StringPredicate.EscapeContainsString(matchingText) + "\"')",
                "ORDER BY", WashEvent.SequenceNumber);

            try
            {
                // The query runs against the audit store selected by auditDatabaseId rather than
                // the database hosting this procedure; the using blocks close the connection and
                // dispose the command even when execution throws.
                var connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, sql))
                    {
                        // Parameters builds the command's parameters from the Input value, whose
                        // fields follow InputMapping order 0 to 2.
                        command.Parameters.AddRange(Parameters(new Input(
                            sessionId, auditDatabaseId, matchingText)));
                        // Execute is the shared helper that runs the finished command; this method
                        // itself returns nothing.
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is caught and handed to RaiseError; any other exception type
                // propagates unchanged.
                RaiseError(exception);
            }
        }

        #endregion

        #region Types

        /// <summary>
        /// The InputMapping indices 0 to 2 follow the order of the procedure arguments after
        /// clientVersion and the order of the Variables members.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public System.Guid SessionId;

            [InputMapping(1)]
            public int AuditDatabaseId;

            [InputMapping(2)]
            public string MatchingText;

            public Input(System.Guid sessionId, int auditDatabaseId, string matchngText)
            {
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
                this.MatchingText = matchngText;
            }
        }

        /// <summary>
        /// Each field maps one WashEvent column of a result row, including Text, the column the
        /// CONTAINS search matches against.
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

            /// <summary>
            /// The event column is read into an int here, while the timeline procedure reads the
            /// same column as WashEventType.
            /// </summary>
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
        /// These members name the placeholders the SQL text can reference; Variables.SessionId is
        /// the one used in the WHERE clause.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)] SessionId,

            [Variable(Direction.Input)] AuditDatabaseId,

            [Variable(Direction.Input)] MatchingText
        }

        #endregion
    }
}
