/*
 * Returns rows from the Session table to the calling client as a result set, taking no inputs
 * except clientVersion. Input and Variables are therefore empty. Each Output field is tied through
 * ColumnMapping to a Session column, from SessionId to EndTime. The query text is assembled by
 * Build from AllColumns and the Session type, and the result is streamed back through
 * SqlContext.Pipe.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public partial class UnixSessionList : AuditDatabaseStoredProcedure<UnixSessionList, UnixSessionList.Input, UnixSessionList.Output, UnixSessionList.Variables>
    {
        public struct Input { } public enum Variables { }
        #region Input and output schema declarations
        /// <summary>
        /// The field order here is the intended shape of each returned row; State is typed as
        /// SessionState and EndTime as a nullable DateTime, so a session with no end time maps to
        /// null.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(Session), (int)Session.SessionId)]
            public Guid SessionId;
            [ColumnMapping(typeof(Session), (int)Session.MachineName)]
            public String MachineName;
            [ColumnMapping(typeof(Session), (int)Session.MachineAddress)]
            public Int64 MachineAddress;
            [ColumnMapping(typeof(Session), (int)Session.MachinePrincipal)]
            public String MachinePrincipal;
            [ColumnMapping(typeof(Session), (int)Session.StartTime)]
            public DateTime StartTime;
            [ColumnMapping(typeof(Session), (int)Session.UserName)]
            public String UserName;
            [ColumnMapping(typeof(Session), (int)Session.UnixName)]
            public String UnixName;
            [ColumnMapping(typeof(Session), (int)Session.DisplayName)]
            public String DisplayName;
            [ColumnMapping(typeof(Session), (int)Session.IsAdUser)]
            public Boolean IsAdUser;
            [ColumnMapping(typeof(Session), (int)Session.AdUserSid)]
            public Byte[] AdUserSid;
            [ColumnMapping(typeof(Session), (int)Session.Tty)]
            public String Tty;
            [ColumnMapping(typeof(Session), (int)Session.ClientName)]
            public String ClientName;
            [ColumnMapping(typeof(Session), (int)Session.ClientAddress)]
            public Int64 ClientAddress;
            [ColumnMapping(typeof(Session), (int)Session.State)]
            public SessionState State;
            [ColumnMapping(typeof(Session), (int)Session.EndTime)]
            public DateTime? EndTime;
        }
        #endregion Input and output schema declarations

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion)
        {
            // clientVersion is checked through CheckVersion before the query is built.
            CheckVersion(clientVersion);

            // The parts given to Build name no filter, only the SELECT keyword, AllColumns, FROM
            // and the Session type.
            string sqlCommand = Build("SELECT", AllColumns, "FROM", typeof(Session));
            using (SqlCommand command = CreateCommand(sqlCommand))
            {
                // ExecuteAndSend sends the rows straight to the client over the pipe, so nothing
                // is buffered or changed in this method.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
