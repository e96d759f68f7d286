/*
 * Returns the ids of other sessions on the same terminal and machine principal that are still
 * Disconnected or InProgress, as a result set sent straight to the client. The SQL is built once
 * with the two state values and the excluded tty literal formatted into the text. The tty, the
 * principal and the session to skip are bound as parameters. The read uses NOLOCK, so it does not
 * wait on rows being written and may see uncommitted changes.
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
    // Class UnixSessionListByTty.
    // </summary>
    public class UnixSessionListByTty : AuditDatabaseStoredProcedure<UnixSessionListByTty, UnixSessionListByTty.Input, UnixSessionListByTty.Output, UnixSessionListByTty.Variables>
    {
        #region StoredProcedure Code

        // <summary>
        // The get list of unix sessions based on tty, machineprincipal and sessionid.
        // </summary>
        // <param name="clientVersion">The client version.</param>
        // <param name="tty">The tty.</param>
        // <param name="machinePrincipal">The machine principal.</param>
        // <param name="excludedSessionId">The excludedSessionId.</param>
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="collector")]
        public static void StoredProcedure(string clientVersion, string tty, string machinePrincipal, System.Guid excludedSessionId)
        {
            CheckVersion(clientVersion);
            
            // ToString("D") writes each enum member as its integer value, so the IN list compares
            // against stored numbers rather than member names. Sessions whose tty is the literal
            // <Unknown> are never returned, even when @Tty itself is <Unknown>, because both tty
            // conditions must hold.
            string commandText = string.Format(
                " SELECT" +
                " [Session].[SessionId]" +
                " FROM" +
                " [Session]" +
                " WITH(NOLOCK)" +
                " WHERE" +
                " [Session].[SessionId] <> @ExcludedSessionId" +
                " AND" +
                " [Session].[State] IN ( {0}, {1} )" +
                " AND" +
                " [Session].[Tty] = @Tty" +
                " AND" +
                " [Session].[Tty] <> '{2}'" +
                " AND" +
                " [Session].[MachinePrincipal] = @MachinePrincipal ",            
                SessionState.Disconnected.ToString("D"),
                SessionState.InProgress.ToString("D"),
                "<Unknown>");
            
            // The command has no output parameters; the selected rows themselves are the result.
            using(SqlCommand command = CreateCommand(commandText))
            {
                // A null tty or principal matches no rows under SQL Server's default ANSI_NULLS
                // setting, since an equality test against NULL is never true.
                command.Parameters.AddRange(new SqlParameter[]
                {
                    InputParameter("@Tty", typeof(System.String), tty),  
                    InputParameter("@MachinePrincipal", typeof(System.String), machinePrincipal),  
                    InputParameter("@ExcludedSessionId", typeof(System.Guid), excludedSessionId)  
                });   

                // Streams the SELECT's rows to the caller; when nothing matches, an empty result
                // set is sent.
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
            // The tty.
            // </summary>
            [InputMapping(0)]
            public System.String Tty;

            // <summary>
            // The machine principal.
            // </summary>
            [InputMapping(1)]
            public System.String MachinePrincipal;    

            // <summary>
            // The excluded session id.
            // </summary>
            [InputMapping(2)]
            public System.Guid ExcludedSessionId;
            
            #endregion
    
            #region Methods 
    
            /// <summary>
            /// Stores the arguments in InputMapping order 0 to 2.
            /// </summary>
            public Input(string tty, string machinePrincipal, System.Guid excludedSessionId)
            {
                this.Tty = tty;
                this.MachinePrincipal = machinePrincipal;                  
                ExcludedSessionId = excludedSessionId;
            }
    
            #endregion
        }

        /// <summary>
        /// SessionId is the only column the SELECT returns, so it is the only output field.
        /// </summary>
        public struct Output
        {      
            // <summary>
            // The session id.
            // </summary>
            [ColumnMapping(typeof(Session), 5)]
            public System.Guid SessionId;
        }

        /// <summary>
        /// One entry per input, in the same order as the Input fields; there is no output variable.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Tty,
            [Variable(Direction.Input)]
            MachinePrincipal,
            [Variable(Direction.Input)]
            ExcludedSessionId
        }
        #endregion
    }
}
