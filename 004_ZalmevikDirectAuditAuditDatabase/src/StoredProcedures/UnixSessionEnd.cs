/*
 * Marks a Unix session as finished by setting the end time and the Completed state on its Session
 * row, and raises an error if no such row exists. The UPDATE and a copy of @@ROWCOUNT into an
 * output parameter run in one batch, so the count can be read back from the command after it
 * executes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public partial class UnixSessionEnd : AuditDatabaseStoredProcedure<UnixSessionEnd, UnixSessionEnd.Input, UnixSessionEnd.Output, UnixSessionEnd.Variables>
    {
        public struct Output { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, DateTime endTime)
        {
            CheckVersion(clientVersion);

            int rowsAffected = 0;
            // The state is written as the decimal number of SessionState.Completed, not passed as
            // a parameter. SET @Count must come straight after the UPDATE, because @@ROWCOUNT
            // reflects only the most recent statement.
            string sql = "UPDATE " + AuditDatabaseTables.Session + " WITH (ROWLOCK)"
                           + " SET " + Tables.Session.EndTime.ColumnName() + " = " + Variables.EndTime.ArgumentName() + ","
                           + " " + Tables.Session.State.ColumnName() + " = " + ((int)SessionState.Completed).ToString("D") + ""
                       + " WHERE " + Tables.Session.SessionId.ColumnName() + " = " + Variables.SessionId.ArgumentName() + " "
                       + " SET @Count = @@ROWCOUNT ";

            using (SqlCommand command = CreateCommand(sql))
            {
                // @Count is built here directly as an output parameter and is not a member of
                // Variables, unlike the two inputs.
                command.Parameters.AddRange(new SqlParameter[] { InputParameter("@SessionId", typeof(Guid), sessionId),
                                                                 InputParameter("@EndTime", typeof(DateTime), endTime),
                                                                 new SqlParameter("@Count", SqlDbType.Int) { Direction = ParameterDirection.Output } });
                SqlContext.Pipe.ExecuteAndSend(command);
                rowsAffected = (int)command.Parameters["@Count"].Value;
            }

            // Unable to find record in Session table, when ending a session.
            if (rowsAffected == 0)
            {
                // Example: a session id with no Session row updates 0 rows, so @Count comes back
                // as 0 and the procedure raises an error instead of ending silently.
                RaiseMissingSessionRecordException();
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public DateTime EndTime;

            public Input(Guid sessionId, DateTime endTime)
            {
                this.SessionId = sessionId;
                this.EndTime = endTime;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            EndTime,
        }
    }
}
