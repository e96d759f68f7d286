/*
 * Returns every recorded command of one Unix session from an audit store as a result set, ordered
 * by sequence number. The stored procedure checks the client version and the caller's replay
 * permission. It then looks up the store's connection string and type, and the type decides which
 * session-id column the WHERE clause compares and how the timestamp column is produced. Build
 * assembles the query from the Command table enums and the Variables enum, Parameters supplies
 * values from the Input struct, and Execute runs the command. The Output struct lists each row's
 * columns with their table mappings.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class UnixSessionGetEvents : GatewayStoredProcedure<UnixSessionGetEvents, UnixSessionGetEvents.Input, UnixSessionGetEvents.Output, UnixSessionGetEvents.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "UnixSessionGetEvents")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            CheckVersion(clientVersion);

            // Permission is checked against the same session and audit database that are queried
            // below, before any connection to the audit store is opened.
            if(!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }
            // Query the database
            try {
                string databaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                // Starts as Command.SessionId and is reassigned in each known branch; the else
                // branch throws, so no unknown store type reaches the query.
                Enum sessionIdColumn = Command.SessionId;
                string timeStampColumn;
                if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    sessionIdColumn = Command.SessionId;
                    timeStampColumn = Build(Command.TimeStamp);
                }
                else if (databaseType == AuditStoreDatabaseType.Unix)
                {
                    sessionIdColumn = UCommand.Session_Id;
                    // For a Unix-only store the Time column is converted through DateTimeToBigInt
                    // and aliased as [TimeStamp], so both store types return a column under that
                    // name.
                    timeStampColumn = Build(DateTimeToBigInt(Command.Time), "AS [TimeStamp]");
                }
                else
                {
                    // This is a plain Exception, not a SqlException, so the catch below does not
                    // handle it and it reaches the caller.
                    throw new Exception("Unknown Audit Store type");
                }
                string CommandText = Build(
                    "SELECT",
                    List(
                        Command.Command,
                        Command.Sequence,
                        Command.Time,
                        Command.Id
                    ),",",
                    timeStampColumn,
                    "FROM", typeof(Command), "WITH (NOLOCK)",
                    "WHERE", sessionIdColumn, "=", Variables.SessionId,
                    "ORDER BY", Command.Sequence
                );
                using (SqlConnection connection = new SqlConnection(databaseConnectionString))
                {
                    connection.Open();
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
                this.AuditDatabaseId = auditDatabaseId;
                this.SessionId = sessionId;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(Command), (int)Command.Command)]
            public String CommandString;
            [ColumnMapping(typeof(Command), (int)Command.Sequence)]
            public int Sequence;
            [ColumnMapping(typeof(Command), (int)Command.Time)]
            public DateTime Time;
            [ColumnMapping(typeof(Command), (int)Command.Id)]
            public Int64 Id;
            [ColumnMapping(typeof(Command), (int)Command.TimeStamp)]
            public Int64 TimeStamp;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] SessionId,
            [Variable(Direction.Input)] AuditDatabaseId
        }
    }
}
