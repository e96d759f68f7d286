/*
 * Reports the most recent recorded state of one Windows session. After the client version check
 * and a read permission check on the session in the given audit database, it selects the state
 * column from the status row with the latest time and runs that query against the chosen audit
 * store. Output carries just that one state value, typed as SessionStatus.
 */
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /*
        Session status record structure
        -----------------------------------------------------
        session_id      | CHAR(32)              | 32 bytes
        time            | BIGINT                | 8 bytes
        state           | TINYINT               | 1 bytes
        computer_name   | NVARCHAR(MAX)         | 0..? bytes
    */

    public class WindowsSessionGetLastStatus :
        GatewayStoredProcedure
            <WindowsSessionGetLastStatus, WindowsSessionGetLastStatus.Input, WindowsSessionGetLastStatus.Output,
                WindowsSessionGetLastStatus.Variables>
    {
        #region StoredProcedure

        /// <summary>
        /// SqlProcedure registers the method under this name through SQL Server's CLR integration.
        /// </summary>
        [SqlProcedure(Name = "WindowsSessionGetLastStatus")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, System.Guid sessionId, int auditDatabaseId)
        {
            CheckVersion(clientVersion);

            // This procedure needs only read permission, where the event search and timeline
            // procedures require replay permission.
            if (!CanReadAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to read this Windows session");
            }

            // Ordering by time descending with TOP(1) keeps only the newest row: status rows at
            // times 100 and 250 yield the state recorded at 250. A session with no status rows
            // returns no row, and when two rows share the latest time the server picks which one
            // comes first.
            var sql = Build("SELECT TOP(1)", Tables.Status.State, "FROM", typeof (Status),
                "WITH (NOLOCK)",
                "WHERE", Tables.Status.SessionId, "=", Variables.Session_Id, "ORDER BY", Tables.Status.Time, "DESC");

            try
            {
                // The query runs on the audit store for auditDatabaseId; the using blocks dispose
                // the connection and command even if execution throws.
                var connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = CreateCommand(connection, sql))
                    {
                        command.Parameters.AddRange(Parameters(new Input(
                            sessionId, auditDatabaseId)));
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is converted by RaiseError; other exceptions propagate.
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

            public Input(System.Guid sessionId, int auditDatabaseId)
            {
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        public struct Output
        {
            /// <summary>
            /// The state column is read directly into the SessionStatus enum.
            /// </summary>
            [ColumnMapping(typeof(Status), (int)Status.State)]
            public SessionStatus State;
        }

        #endregion

        #region Enums

        public enum Variables
        {
            /// <summary>
            /// Session_Id is the placeholder referenced in the WHERE clause.
            /// </summary>
            [Variable(Direction.Input)] Session_Id,

            [Variable(Direction.Input)] AuditDatabaseId
        }

        #endregion
    }
}
