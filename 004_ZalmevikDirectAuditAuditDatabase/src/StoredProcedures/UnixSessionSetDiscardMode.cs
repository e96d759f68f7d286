/*
 * Sets the discard mode flag on one session row, the value that UnixSessionGetDiscardMode reads
 * back. The caller's version is checked first. Then the session id and the flag are bound as
 * parameters to a row-locked UPDATE that runs through the SQL pipe. Input and Variables list the
 * same two values in the same order.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionSetDiscardMode : AuditDatabaseStoredProcedure<UnixSessionSetDiscardMode, UnixSessionSetDiscardMode.Input, UnixSessionSetDiscardMode.Output, UnixSessionSetDiscardMode.Variables>
    {
        public struct Output { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, bool discardMode)
        {
            // Runs before the UPDATE, so an exception from it leaves the row untouched.
            CheckVersion(clientVersion); 
            // ROWLOCK asks the engine to lock just the matched row. An unknown session id updates
            // nothing and raises no error here.
            const string sqlText = @"
 UPDATE
  [Session] 
 WITH (ROWLOCK) 

 SET
  [Session].[DiscardMode]     =  @DiscardMode

 WHERE
   [Session].[SessionId]     =  @SessionId
";

            using(SqlCommand sqlCommand = CreateCommand(sqlText)) { sqlCommand.Parameters.AddRange(new[] { InputParameter("@SessionId", typeof(Guid), sessionId), InputParameter("@DiscardMode", typeof(bool), discardMode), }); SqlContext.Pipe.ExecuteAndSend(sqlCommand); } }
        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public bool DiscardMode;
            public Input(Guid sessionId, bool discardMode)
            {
                    SessionId = sessionId;
                    DiscardMode = discardMode;
            }
        }
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            DiscardMode
        }
    }
}
