/*
 * Marks a live session as terminated and records its end time, but only when the caller's machine
 * principal and tty match the stored row. The state numbers and the excluded tty text are spliced
 * into the SQL with string.Format. The session id, principal, tty and end time go in as
 * parameters, and the resulting UPDATE runs through the SQL pipe.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionSetTerminated : AuditDatabaseStoredProcedure<UnixSessionSetTerminated, UnixSessionSetTerminated.Input, UnixSessionSetTerminated.Output, UnixSessionSetTerminated.Variables>
    {
        public struct Output { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, string machinePrincipal, string tty, DateTime endTime)
        {
            CheckVersion(clientVersion); 
// Not const, unlike the other procedures here, because this text is a format template. Braces in
// it are placeholders, so any literal brace added to the SQL must be doubled.
string sqlText = @"
 UPDATE
  [Session] 
 WITH (ROWLOCK) 

 SET
  [Session].[State]     = {0} ,
  [Session].[EndTime]   =  @EndTime

 WHERE
   [Session].[SessionId]       =  @SessionId
 AND [Session].[State]      IN (  {1}, {2}  )
 AND [Session].[MachinePrincipal]  =  @MachinePrincipal
 AND [Session].[Tty]               =  @Tty
 AND [Session].[Tty]              <>  '{3}'
";

            // Example: a row in Disconnected state with Tty 'pts/1' and a matching principal
            // becomes Terminated with EndTime set. The same call on a row that is already
            // Terminated, or on one whose Tty is '<Unknown>', matches nothing and changes nothing.
            using(SqlCommand sqlCommand = CreateCommand(
                string.Format(sqlText,
                    (int)SessionState.Terminated,
                    (int)SessionState.InProgress,
                    (int)SessionState.Disconnected,
                    "<Unknown>"))) 
{
               sqlCommand.Parameters.AddRange(new[] { 
                   InputParameter("@SessionId", typeof(Guid), sessionId), 
                   InputParameter("@MachinePrincipal", typeof(string), machinePrincipal), 
                   InputParameter("@Tty", typeof(string), tty), 
                   InputParameter("@EndTime", typeof(DateTime), endTime), 
               }); 
                SqlContext.Pipe.ExecuteAndSend(sqlCommand); } }
        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public string MachinePrincipal;
            [InputMapping(2)]
            public string Tty;
            [InputMapping(3)]
            public DateTime EndTime;
            public Input(Guid sessionId, string machinePrincipal, string tty, DateTime endTime)
            {
                    SessionId = sessionId;
                    MachinePrincipal = machinePrincipal;
                    Tty = tty;
                    EndTime = endTime;
            }
        }
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            MachinePrincipal,
            [Variable(Direction.Input)]
            Tty,
            [Variable(Direction.Input)]
            EndTime
        }
    }
}
