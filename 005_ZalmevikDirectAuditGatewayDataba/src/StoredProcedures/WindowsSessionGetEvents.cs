/*
 * Returns the recorded events of one Windows session from the audit store database chosen by
 * auditDatabaseId, ordered by sequence number. StoredProcedure checks the client version and
 * replay permission, then builds one SELECT over WashEvent filtered only by session. It opens a
 * connection to that audit store, binds values from Input to the names declared in Variables, and
 * executes the command. Output ties each result field to a WashEvent column position.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;
    using System.Data.SqlClient;

    // ReSharper disable once InconsistentNaming
    [Obsolete("19.35.0.0")]
    public class WindowsSessionGetEvents : GatewayStoredProcedure<WindowsSessionGetEvents, WindowsSessionGetEvents.Input, WindowsSessionGetEvents.Output, WindowsSessionGetEvents.Variables>
    {
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "WindowsSessionGetEvents")]
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            Guid sessionId,
            int auditDatabaseId)
        {
            // The version and permission checks run before the query is built and before any
            // connection to the audit store is opened.
            CheckVersion(clientVersion);

            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // Session equality is the only filter. WITH (NOLOCK) reads WashEvent without shared
            // locks, so rows from transactions that have not yet committed can appear in the
            // result.
            var query = Build(
                "SELECT", AllColumns,
                "FROM", typeof(WashEvent), "WITH (NOLOCK)",
                "WHERE", WashEvent.SessionId, "=", Variables.SessionId,
                "ORDER BY", WashEvent.SequenceNumber);

            try
            {
                // The connection string is looked up from the audit database id, so each call
                // queries the store that auditDatabaseId names.
                var connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                // The using blocks dispose the command and the connection even when Open or
                // Execute throws.
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, query))
                    {
                        // Both Input values are bound, at InputMapping positions 0 and 1, which
                        // line up with the SessionId and AuditDatabaseId members of Variables.
                        command.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId)));

                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is passed to RaiseError; any other exception type leaves the
                // method unhandled.
                RaiseError(exception);
            }
        }

        /// <summary>
        /// Holds the parameter values. Each field's InputMapping index matches its member's
        /// position in Variables.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            // ReSharper disable once NotAccessedField.Global
            public Guid SessionId;
            [InputMapping(1)]
            // ReSharper disable once NotAccessedField.Global
            public int AuditDatabaseId;

            public Input(Guid sessionId, int auditDatabaseId)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
            }
        }

        /// <summary>
        /// Each field is tied to a WashEvent column by its ColumnMapping position. Positions run
        /// from 1 to 13, in the same order the fields are declared.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(WashEvent), 1)]
            // ReSharper disable once NotAccessedField.Global
            public Guid SessionId;
            [ColumnMapping(typeof(WashEvent), 2)]
            // ReSharper disable once NotAccessedField.Global
            public int SequenceNumber;
            [ColumnMapping(typeof(WashEvent), 3)]
            // ReSharper disable once NotAccessedField.Global
            public long SystemTime;
            [ColumnMapping(typeof(WashEvent), 4)]
            // ReSharper disable once NotAccessedField.Global
            public long TimeStamp;
            [ColumnMapping(typeof(WashEvent), 5)]
            // ReSharper disable once NotAccessedField.Global
            public WashEventType Event;
            [ColumnMapping(typeof(WashEvent), 6)]
            // ReSharper disable once NotAccessedField.Global
            public int Pid;
            [ColumnMapping(typeof(WashEvent), 7)]
            // ReSharper disable once NotAccessedField.Global
            public long WindowId;
            [ColumnMapping(typeof(WashEvent), 8)]
            // ReSharper disable once NotAccessedField.Global
            public string Module;
            [ColumnMapping(typeof(WashEvent), 9)]
            // ReSharper disable once NotAccessedField.Global
            public string Text;
            [ColumnMapping(typeof(WashEvent), 10)]
            // ReSharper disable once NotAccessedField.Global
            public int X;
            [ColumnMapping(typeof(WashEvent), 11)]
            // ReSharper disable once NotAccessedField.Global
            public int Y;
            [ColumnMapping(typeof(WashEvent), 12)]
            // ReSharper disable once NotAccessedField.Global
            public int Width;
            [ColumnMapping(typeof(WashEvent), 13)]
            // ReSharper disable once NotAccessedField.Global
            public int Height;
        }

        /// <summary>
        /// Names the input parameters. Only SessionId appears in the query text; AuditDatabaseId is
        /// bound but selects the connection instead.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            AuditDatabaseId,
        }
    }
}
