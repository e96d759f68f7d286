/*
 * Returns the recorded commands of one Unix session from an audit store, ordered by sequence, with
 * a sixth column after the timestamp. After the version check and the replay permission check, it
 * reads the store's connection string and type. It then picks the session-id column and timestamp
 * expression for that type and formats the SELECT text directly with string.Format instead of
 * building it from table enums. Parameters are added by name with InputParameter and Execute runs
 * the command; the Output struct maps the six returned columns, including IsSkipped.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class UnixSessionGetEventsV2 : GatewayStoredProcedure<UnixSessionGetEventsV2, UnixSessionGetEventsV2.Input, UnixSessionGetEventsV2.Output, UnixSessionGetEventsV2.Variables>
    {
        [SqlProcedure(Name = "UnixSessionGetEventsV2")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            CheckVersion(clientVersion);

            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }
            // Query the database
            try
            {
                string databaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                // Column names here are bracketed T-SQL fragments padded with spaces, because they
                // are spliced straight into the formatted query text.
                string sessionIdConditonColumn = " [Command].[SessionId] ";                

                string timeStampColumn;
                if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    sessionIdConditonColumn = " [Command].[SessionId] ";
                    timeStampColumn = " [Command].[TimeStamp] ";
                }
                else if (databaseType == AuditStoreDatabaseType.Unix)
                {
                    sessionIdConditonColumn = " [Command].[Session_Id] ";
                    // For a Unix-only store the Time column is converted with DateTimeToBigInt and
                    // aliased [TimeStamp]; for WindowsAndUnix the stored [TimeStamp] column is
                    // read as is.
                    timeStampColumn = Build(DateTimeToBigInt(" [Command].[Time] "), "AS [TimeStamp]");
                }
                else
                {
                    // A plain Exception rather than a SqlException, so the handler below does not
                    // catch it.
                    throw new Exception("Unknown Audit Store type");
                }
                // This default text is the one kept for Unix-only stores. Placeholder {1} is
                // filled with the constant 0, so the sixth column is a literal 0, and {2} becomes
                // the session-id column, giving for a Unix store WHERE [Command].[Session_Id] =
                // @SessionId.
                string commandString = string.Format(
                    " SELECT " +
                        "   [Command].[Command] ,  " +
                        "   [Command].[Sequence] ,  " +
                        "   [Command].[Time] ,  " +
                        "   [Command].[Id]   ,  " +
                        "   {0}  , {1} " +
                        " FROM  [Command]  WITH (NOLOCK)  " +
                        " WHERE  {2}  =  @SessionId " +
                        " ORDER BY  [Command].[Sequence] ", timeStampColumn, 0, sessionIdConditonColumn
                );
                // A WindowsAndUnix store replaces the whole text with a query that reads
                // [Command].[IsSkipped] as the sixth column; its placeholders shift to {0} for the
                // timestamp and {1} for the session column.
                if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    commandString = string.Format(
                       " SELECT " +
                        "   [Command].[Command] ,  " +
                        "   [Command].[Sequence] ,  " +
                        "   [Command].[Time] ,  " +
                        "   [Command].[Id]   ,  " +
                        "   {0}  , " +
                        "   [Command].[IsSkipped] " +
                        " FROM  [Command]  WITH (NOLOCK)  " +
                        " WHERE  {1}  =  @SessionId " +
                        " ORDER BY  [Command].[Sequence] ", timeStampColumn, sessionIdConditonColumn
                   );
                }
                using (SqlConnection connection = new SqlConnection(databaseConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, commandString))
                    {
                        // Parameter names must match the @SessionId placeholder written into the
                        // query text above.
                        command.Parameters.AddRange(new SqlParameter[] {
                        InputParameter("@SessionId", typeof(Guid), sessionId),
                        InputParameter("@AuditDatabaseId", typeof(int), auditDatabaseId)
                    });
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
            [ColumnMapping(typeof(Command), (int)Command.IsSkipped)]
            public Boolean IsSkipped;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] SessionId,
            [Variable(Direction.Input)] AuditDatabaseId
        }
    }
}
