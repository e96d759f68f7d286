/*
 * Records one command from a Unix session as a new row in the Command table, running inside SQL
 * Server on the caller's own connection. StoredProcedure checks the client version and builds the
 * INSERT text from table and variable names. It then wraps the arguments in an Input value to make
 * the SQL parameters and executes once. A SqlException is handed to
 * HandleSessionOperationException marked as a Unix session, and Output is empty, so nothing comes
 * back to the caller.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public partial class UnixSessionAddEvent : AuditDatabaseStoredProcedure<UnixSessionAddEvent, UnixSessionAddEvent.Input, UnixSessionAddEvent.Output, UnixSessionAddEvent.Variables>
    {
        public struct Output { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, string commandData, int sequence, DateTime time, long timeStamp)
        {
            CheckVersion(clientVersion);

            // The column list and the VALUES list pair up by position: SessionId goes to
            // SessionId, Command to Command and so on. Reordering one list without the other would
            // write values into the wrong columns.
            string sql = Build(new object[] { "INSERT INTO", typeof(Tables.Command), "(",
                                              List(new object[] { Tables.Command.SessionId, Tables.Command.Command, Tables.Command.Sequence, Tables.Command.Time, Tables.Command.TimeStamp }),
                                              ") VALUES (",
                                              List(new object[] { Variables.SessionId, Variables.Command, Variables.Sequence, Variables.Time, Variables.TimeStamp }),
                                              ");" });
            try
            {
                // The context connection is the session that called the procedure, so the INSERT
                // runs in that session's transaction instead of opening a new connection.
                using (SqlConnection connection = new SqlConnection("context connection=true"))
                {
                    connection.Open();

                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        // Input's fields follow the procedure's arguments after clientVersion, the
                        // same order as their InputMapping numbers 0 to 4. The Command variable is
                        // then paired with the Command table's Command column through
                        // DefineReferenceTableColumn.
                        command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(Parameters(new Input(sessionId, commandData, sequence, time, timeStamp)), Variables.Command, Zalmevik.DirectAudit.AuditDatabase.Tables.Command.Command));

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                HandleSessionOperationException(ex, sessionId, SessionType.Unix);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public string Command;
            [InputMapping(2)]
            public int Sequence;
            [InputMapping(3)]
            public DateTime Time;
            [InputMapping(4)]
            public long TimeStamp;

            public Input(Guid sessionId, string command, int sequence, DateTime time, long timeStamp)
            {
                this.SessionId = sessionId;
                this.Command = command;
                this.Sequence = sequence;
                this.Time = time;
                this.TimeStamp = timeStamp;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            Command,
            [Variable(Direction.Input)]
            Sequence,
            [Variable(Direction.Input)]
            Time,
            [Variable(Direction.Input)]
            TimeStamp,

        }
    }
}
