/*
 * Reads the discard mode of one session row and streams it to the caller as a result set. After
 * the client version check, the session id is bound as a Guid parameter and the SELECT runs
 * through the SQL pipe. Output maps the returned column back to the Session table's DiscardMode.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionGetDiscardMode : AuditDatabaseStoredProcedure<UnixSessionGetDiscardMode, UnixSessionGetDiscardMode.Input, UnixSessionGetDiscardMode.Output, UnixSessionGetDiscardMode.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId)
        {
            // NOLOCK lets this read skip locks held by concurrent writers such as
            // UnixSessionSetDiscardMode, so it may see uncommitted values.
            CheckVersion(clientVersion); const string sqlText = @"
 SELECT  
  [Session].[DiscardMode]  
 FROM 
  [Session] 
 WITH(NOLOCK) 
 WHERE 
  [Session].[SessionId] = @SessionId
";

            

using(SqlCommand sqlCommand = CreateCommand(sqlText)) { sqlCommand.Parameters.AddRange(new[] { InputParameter("@SessionId", typeof(Guid), sessionId), }); SqlContext.Pipe.ExecuteAndSend(sqlCommand); } }
        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            public Input(Guid sessionId)
            {
                    SessionId = sessionId;
            }
        }
        public struct Output
        {
            /// <summary>
            /// An unknown session id produces no row at all, not a NULL value.
            /// </summary>
            [ColumnMapping(typeof(Session), (int)Session.DiscardMode)]
            public bool? DiscardMode;
        }
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId
        }
    }
}
