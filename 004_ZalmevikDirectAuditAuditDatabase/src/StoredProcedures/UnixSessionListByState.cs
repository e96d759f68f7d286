/*
 * Lists the ids of sessions in a given state that belong to a given machine principal, streaming
 * them to the caller as a result set. The state arrives as an int and is turned into SessionState
 * before it becomes a parameter. A row appears only when both conditions hold, and no match gives
 * an empty result.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionListByState : AuditDatabaseStoredProcedure<UnixSessionListByState, UnixSessionListByState.Input, UnixSessionListByState.Output, UnixSessionListByState.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, int state, string machinePrincipal)
        {
            CheckVersion(clientVersion);

            // NOLOCK lets the list include rows changed by transactions that have not yet
            // committed.
            string sql = " SELECT " + Tables.Session.SessionId.ColumnName() + ""
                       + " FROM " + AuditDatabaseTables.Session + " WITH(NOLOCK)"
                       + " WHERE " + Tables.Session.State.ColumnName() + " = " + Variables.State.ArgumentName() + ""
                         + " AND " + Tables.Session.MachinePrincipal.ColumnName() + " = " + Variables.MachinePrincipal.ArgumentName() + " ";

            using (SqlCommand command = CreateCommand(sql))
            {
                // The cast from int to SessionState does not check the value, so a number with no
                // named member is passed on unchanged.
                command.Parameters.AddRange(new SqlParameter[] { InputParameter("@State", typeof(SessionState), (SessionState)state),
                                                                 InputParameter("@MachinePrincipal", typeof(string), machinePrincipal) });
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        /// <summary>
        /// Holds the same two values in the order of the procedure's arguments after clientVersion,
        /// matching the InputMapping numbers 0 and 1.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public SessionState State;
            [InputMapping(1)]
            public string MachinePrincipal;

            public Input(SessionState state, string machinePrincipal)
            {
                this.State = state;
                this.MachinePrincipal = machinePrincipal;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(Zalmevik.DirectAudit.AuditDatabase.Tables.Session), 5)]
            public Guid SessionId;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            State,
            [Variable(Direction.Input)]
            MachinePrincipal,
        }
    }
}
