/*
 * Streams the commands recorded for one session in an audit store database, filtered by a command
 * pattern and a lower time bound. Callers must first pass the client version check and the replay
 * permission check. The store's type then picks which session-id column and which time expression
 * the query uses. The SQL is assembled from table and variable enums and bound to parameters built
 * from the Input struct. Rows go to the caller in Sequence order, using the output shape of
 * UnixSessionGetEvents.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Runtime.InteropServices;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class UnixSessionGetEventsWithTimestampByFilter : GatewayStoredProcedure<UnixSessionGetEventsWithTimestampByFilter, UnixSessionGetEventsWithTimestampByFilter.Input, UnixSessionGetEvents.Output, UnixSessionGetEventsWithTimestampByFilter.Variables >
    {
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "UnixSessionGetEventsWithTimestampByFilter")]
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion, 
            Guid sessionId, 
            int auditDatabaseId, 
            string strCommand,
            long timestamp)
        {
            // Version and replay permission are both checked before the connection string is
            // looked up or any query is built.
            CheckVersion(clientVersion);
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }
            try
            {
                string strConnection = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType dbType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                // These are defaults. Each known store type below sets sessionIdColumn again, and
                // the Unix branch also replaces timeExpression.
                Enum sessionIdColumn = GatewayDatabase.Tables.Command.SessionId;
                string orderBy;
                object timeExpression = GatewayDatabase.Tables.Command.TimeStamp;
                // A combined Windows-and-Unix store already has a TimeStamp column, which serves
                // both as the extra output column and as the filter expression.
                if (dbType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    sessionIdColumn = GatewayDatabase.Tables.Command.SessionId;
                    orderBy = Build(GatewayDatabase.Tables.Command.TimeStamp);
                }
                else if (dbType == AuditStoreDatabaseType.Unix)
                {
                    // A Unix-only store keys commands by Session_Id and has no stored TimeStamp.
                    // The Time value is converted to a bigint and used for the filter.
                    sessionIdColumn = GatewayDatabase.Tables.UCommand.Session_Id;
                    timeExpression = DateTimeToBigInt(GatewayDatabase.Tables.Command.Time);
                    // Despite its name, orderBy becomes the fifth SELECT column; aliasing it as
                    // TimeStamp gives both store types the same result column name.
                    orderBy = Build(
                        DateTimeToBigInt(GatewayDatabase.Tables.Command.Time), 
                        "AS [TimeStamp]"
                    );
                }
                else
                {
                    // This is a plain Exception, not a SqlException, so the catch below does not
                    // intercept it.
                    throw new Exception("Unknown Audit Store type");
                }

                // isnull turns a null command filter into '%', which matches every command. A
                // pattern such as 'ls%' keeps only commands that begin with ls. Only rows whose
                // time value is strictly greater than @Timestamp are returned.
                string strSQL = Build("SELECT",
                        List(
                            GatewayDatabase.Tables.Command.Command,
                            GatewayDatabase.Tables.Command.Sequence,
                            GatewayDatabase.Tables.Command.Time,
                            GatewayDatabase.Tables.Command.Id
                        ),
                        ",", 
                        orderBy,
                        "FROM", typeof(GatewayDatabase.Tables.Command), "WITH (NOLOCK)",
                        "WHERE", sessionIdColumn, "=", Variables.SessionId,
                        "AND", GatewayDatabase.Tables.Command.Command, "like", "isnull(", Variables.Command, ",'%')",
                        "AND", timeExpression, ">", Variables.Timestamp,
                        "ORDER BY", GatewayDatabase.Tables.Command.Sequence);

                using (SqlConnection connection = new SqlConnection(strConnection))
                {
                    connection.Open();

                    using (SqlCommand cmd = CreateCommand(connection, strSQL))
                    {
                        // The parameters come from the Input struct's mapping attributes, so the
                        // placeholders that Variables produces in the SQL must match those fields.
                        cmd.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId, strCommand, timestamp)));
                        // Rows are executed and returned while the connection is still open, and
                        // both using blocks close it afterwards.
                        Execute(cmd);
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SQL errors are routed through RaiseError; the unknown-store exception and
                // any other failure pass out as they are.
                RaiseError(ex);
            }
        }

        public struct Input
        {
            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(0)]
            public Guid SessionId;

            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(1)]
            public int AuditDatabaseId;
            
            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(2)]
            public string Command;

            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(3)]
            public long Timestamp;

            /// <summary>
            /// The field order in this constructor does not matter; the InputMapping positions
            /// decide the parameter order.
            /// </summary>
            public Input(Guid sessionId, int auditDatabaseId, string command, long timestamp)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
                Command = command;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// AuditDatabaseId is declared as an input even though the query text refers only to
        /// SessionId, Command and Timestamp.
        /// </summary>
        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            SessionId,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            AuditDatabaseId,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Command,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Timestamp,
        }
    }
}
