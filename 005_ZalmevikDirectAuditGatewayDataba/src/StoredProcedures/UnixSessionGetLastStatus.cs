/*
 * Returns the most recent state recorded for one Unix session as a one-row result set. Unlike the
 * replay procedures, it requires only read permission on the session. The store type chooses which
 * status-table column identifies the session, and Build assembles a SELECT TOP(1) ordered by time
 * descending. Execute then returns the row, shaped by the Output struct's State field.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class UnixSessionGetLastStatus : GatewayStoredProcedure<UnixSessionGetLastStatus, UnixSessionGetLastStatus.Input, UnixSessionGetLastStatus.Output, UnixSessionGetLastStatus.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "UnixSessionGetLastStatus")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            CheckVersion(clientVersion);

            if (!CanReadAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to read this Unix session");
            }
            // Query the database
            try
            {
                string databaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                // WindowsAndUnix stores identify the session by Status.SessionId, Unix-only stores
                // by UStatus.Session_Id; unknown types throw a plain Exception that the
                // SqlException handler does not catch.
                Enum sessionIdColumn = UStatus.Session_Id;
                if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    sessionIdColumn = Status.SessionId;
                }
                else if (databaseType == AuditStoreDatabaseType.Unix)
                {
                    sessionIdColumn = UStatus.Session_Id;
                }
                else
                {
                    throw new Exception("Unknown Audit Store type");
                }
                using (SqlConnection connection = new SqlConnection(databaseConnectionString))
                {
                    connection.Open();
                    // TOP(1) with ORDER BY time DESC keeps only the newest status row; if the
                    // session has no status rows, the result set is empty.
                    string CommandText = Build(
                        "SELECT TOP(1)", UStatus.State,
                        "FROM", typeof(UStatus), "WITH (NOLOCK)",
                        "WHERE", sessionIdColumn, "=", Variables.Session_Id,
                        "ORDER BY", UStatus.Time, "DESC"
                    );
                    using (SqlCommand command = CreateCommand(connection, CommandText))
                    {
                        command.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId)));
                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                RaiseError(exception);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public int AuditDatabaseId;
            public Input(Guid sessionId, int auditDatabaseId)
            {
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        public struct Output
        {
            /// <summary>
            /// State is read into the SessionStatus type from the UStatus.State column.
            /// </summary>
            [ColumnMapping(typeof(UStatus), (int)UStatus.State)]
            public SessionStatus State;
        }

        public enum Variables
        {
            /// <summary>
            /// Named Session_Id here, unlike SessionId in the other procedures, and this is the
            /// member Build refers to in the WHERE clause.
            /// </summary>
            [Variable(Direction.Input)] Session_Id,
            [Variable(Direction.Input)] AuditDatabaseId
        }
    }
}
