/*
 * Puts a session back to state 0 and clears its EndTime in one row-locked UPDATE, but only when
 * the session is not already InProgress. The InProgress value is formatted into the text as an
 * integer, and the session id is the only parameter. No count or rows are returned, so callers
 * cannot tell from this procedure whether the row changed.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    // <summary>
    // Class UnixSessionSetInProgress.
    // </summary>
    public partial class UnixSessionSetInProgress : AuditDatabaseStoredProcedure<UnixSessionSetInProgress, UnixSessionSetInProgress.Input, UnixSessionSetInProgress.Output, UnixSessionSetInProgress.Variables>
    {
        public struct Output { }
        #region StoredProcedure Code

        // <summary>
        // Resets the state of the unix session which id is specified and clears its end time, unless it is in progress.
        // </summary>
        // <param name="clientVersion">The client version.</param>
        // <param name="sessionId">The session id.</param>
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="collector")]
        public static void StoredProcedure(string clientVersion, System.Guid sessionId)
        {
            CheckVersion(clientVersion);
            
            // The State <> InProgress test leaves an InProgress session, and its EndTime,
            // untouched; a session in any other state, such as Disconnected, is set to 0 and gets
            // a NULL EndTime.
            string commandText = string.Format(
                "UPDATE" +
                " [Session]" +
                " WITH (ROWLOCK)" +
                " SET" +
                " [Session].[State] = 0" +
                " , " + 
                " [Session].[EndTime] = NULL" +                
                " WHERE" +
                " [Session].[SessionId] = @SessionId" +
                " AND" +
                " [Session].[State] <> {0}",
                SessionState.InProgress.ToString("D"));
            
            using(SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(new SqlParameter[]
                {
                    InputParameter("@SessionId", typeof(System.Guid), sessionId)  
                });   

                // An unknown id or an InProgress session changes zero rows without error.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        #endregion

        #region Embeded Types

        // <summary>
        // Struct Input.
        // </summary>
        public struct Input
        {
            #region Fields

            // <summary>
            // The session id.
            // </summary>
            [InputMapping(0)]
            public System.Guid SessionId;     
            
            #endregion
    
            #region Methods 
    
            /// <summary>
            /// The only input is the session id, at InputMapping 0.
            /// </summary>
            public Input(System.Guid sessionId)
            {
                SessionId = sessionId;
            }
    
            #endregion
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId
        }
        #endregion
    }
}
