/*
 * Stores the user name for one session row through a row-locked UPDATE keyed on the session id.
 * Unlike the other session setters, its parameter array passes through
 * SqlHelper.DefineReferenceTableColumn, together with the UserName variable and the number 511,
 * before it is added to the command. The command then runs through the SQL pipe.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class UnixSessionSetUserName : AuditDatabaseStoredProcedure<UnixSessionSetUserName, UnixSessionSetUserName.Input, UnixSessionSetUserName.Output, UnixSessionSetUserName.Variables>
    {
        public struct Output { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, string userName)
        {
            // Checked before any SQL is built, so an exception here stops the update.
            CheckVersion(clientVersion); 
            const string sqlText = @"
 UPDATE
  [Session] 
 WITH (ROWLOCK) 

 SET
  [Session].[UserName]     =  @UserName

 WHERE
   [Session].[SessionId]     =  @SessionId
";

            using(SqlCommand sqlCommand = CreateCommand(sqlText)) 
{ 
               // The helper's returned array, not the original one, is what gets attached to the
               // command. It must still contain both @SessionId and @UserName, because the UPDATE
               // references both.
               sqlCommand.Parameters.AddRange(
                 SqlHelper.DefineReferenceTableColumn( 
                 new[] { 
                   InputParameter("@SessionId", typeof(Guid), sessionId), 
                   InputParameter("@UserName", typeof(string), userName), 
                 }, 
                 Variables.UserName, 
 511
                 )
               ); 
                SqlContext.Pipe.ExecuteAndSend(sqlCommand); } }
        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public string UserName;
            public Input(Guid sessionId, string userName)
            {
                    SessionId = sessionId;
                    UserName = userName;
            }
        }
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            UserName
        }
    }
}
