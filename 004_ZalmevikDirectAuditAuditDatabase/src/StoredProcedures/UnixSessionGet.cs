/*
 * Returns the user name, start time and tty of one Unix session as a result set sent directly to
 * the caller through the SQL pipe. String.Format inserts the column names into the SELECT in the
 * same order as the fields of Output. An id with no Session row gives an empty result set and no
 * error.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionGet : AuditDatabaseStoredProcedure<UnixSessionGet, UnixSessionGet.Input, UnixSessionGet.Output, UnixSessionGet.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId)
        {
            CheckVersion(clientVersion);

            // WITH(NOLOCK) reads without taking shared locks, so the returned row may show changes
            // that are not yet committed.
            string sql = String.Format("SELECT" + " {0} , {1} , {2}"
                       + " FROM " + AuditDatabaseTables.Session + " WITH(NOLOCK)"
                       + " WHERE " + Tables.Session.SessionId.ColumnName() + " = " + Variables.SessionId.ArgumentName() + " ",
                       Tables.Session.UserName.ColumnName(),
                       Tables.Session.StartTime.ColumnName(),
                       Tables.Session.Tty.ColumnName());

            using (SqlCommand command = CreateCommand(sql))
            {
                // Command Parameters
                command.Parameters.AddRange(new SqlParameter[] { InputParameter("@SessionId", typeof(Guid), sessionId) });
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;

            public Input(Guid sessionId)
            {
                this.SessionId = sessionId;
            }
        }

        /// <summary>
        /// Describes the result columns; the field order matches {0}, {1} and {2} in the SELECT
        /// text.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(Zalmevik.DirectAudit.AuditDatabase.Tables.Session), 11)]
            public string UserName;

            [ColumnMapping(typeof(Zalmevik.DirectAudit.AuditDatabase.Tables.Session), 9)]
            public DateTime StartTime;

            [ColumnMapping(typeof(Zalmevik.DirectAudit.AuditDatabase.Tables.Session), 16)]
            public string Tty;
        }

        public enum Variables
        {
            // Input
            [Variable(Direction.Input)]
            SessionId,
        }
    }
}
