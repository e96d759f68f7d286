/*
 * Changes a single session from one given state to another as a compare-and-set. The UPDATE
 * matches only when the row's current state equals fromState and, when a machine principal is
 * supplied, only when the row also has that principal. The number of rows changed comes back
 * through @Count, so a caller can tell whether the transition happened; it is 0 when the id, state
 * or principal did not match. The text is chosen by whether the principal is NULL, while the same
 * five parameters are bound in both cases.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    // <summary>
    // Class UnixSessionSetState.
    // </summary>
    public class UnixSessionSetState : AuditDatabaseStoredProcedure<UnixSessionSetState, UnixSessionSetState.Input, UnixSessionSetState.Output, UnixSessionSetState.Variables>
    {
        #region StoredProcedure Code

        // <summary>
        // The set unix session state based on current state and machine principal.
        // </summary>
        // <param name="clientVersion">The client version.</param>
        // <param name="sessionId">The session id.</param>
        // <param name="fromState">The state.</param>
        // <param name="toState">The to state.</param>
        // <param name="machinePrincipal">The machine principal.</param>
        // <param name="count">[Out] The count.</param>
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="collector")]
        public static void StoredProcedure(string clientVersion, System.Guid sessionId, System.Int16 fromState, System.Int16 toState, [SqlFacet(IsNullable=true)] SqlString machinePrincipal, out int count)
        {
            CheckVersion(clientVersion);
            
            // With a NULL principal the MachinePrincipal filter is dropped, and any session with
            // that id and state matches. In both texts SET @Count = @@ROWCOUNT directly follows
            // the UPDATE, so it holds that statement's count. When fromState equals toState, a
            // matching row is still counted as updated.
            string commandText = machinePrincipal.IsNull
                ? 
                    " UPDATE" +
                    " [Session]" +
                    " WITH (ROWLOCK)" +
                    " SET" +
                    " [Session].[State] = @ToState" +
                    " WHERE" +
                    " [Session].[SessionId] = @SessionId" +
                    " AND" +
                    " [Session].[State] = @FromState" +
                    "   " +
                    " SET @Count = @@ROWCOUNT "       
                : 
                    " UPDATE" +
                    " [Session]" +
                    " WITH (ROWLOCK)" +
                    " SET" +
                    " [Session].[State] = @ToState" +
                    " WHERE" +
                    " [Session].[SessionId] = @SessionId" +
                    " AND" +
                    " [Session].[State] = @FromState" +
                    " AND" +
                    " [Session].[MachinePrincipal] = @MachinePrincipal" +
                    "  " +
                    " SET @Count = @@ROWCOUNT ";                                          
            
            using(SqlCommand command = CreateCommand(commandText))
            {
                // The Int16 arguments are cast to SessionState without range checks.
                // @MachinePrincipal is bound even when NULL, although the text chosen in that case
                // does not reference it.
                command.Parameters.AddRange(new SqlParameter[]
                {
                    InputParameter("@SessionId", typeof(System.Guid), sessionId),  
                    InputParameter("@FromState", typeof(SessionState), (SessionState)fromState),  
                    InputParameter("@ToState", typeof(SessionState), (SessionState)toState),  
                    InputParameter("@MachinePrincipal", typeof(System.String), machinePrincipal.IsNull ? null : machinePrincipal.Value),  
                    OutputParameter("@Count", System.Data.SqlDbType.Int, 0)  
                });   

                // The @Count output parameter is filled only after the batch has run.
                SqlContext.Pipe.ExecuteAndSend(command);
                
                // An out parameter must be definitely assigned before it is passed by ref, hence
                // the 0 just before the read.
                count = 0;
                command.GetValue<System.Int32>(Variables.Count, ref count);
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

            // <summary>
            // The state.
            // </summary>
            [InputMapping(1)]
            public SessionState FromState;

            // <summary>
            // To state.
            // </summary>
            [InputMapping(2)]
            public SessionState ToState;

            // <summary>
            // The machine principal.
            // </summary>
            [InputMapping(3)]
            public System.String MachinePrincipal;    
            
            #endregion
    
            #region Methods 
    
            /// <summary>
            /// Stores the arguments in InputMapping order 0 to 3, which is also the order of the
            /// procedure's inputs.
            /// </summary>
            public Input(System.Guid sessionId, SessionState fromState, SessionState toState, string machinePrincipal)
            {
                SessionId = sessionId;
                FromState = fromState;
                ToState = toState;
                MachinePrincipal = machinePrincipal;
            }
    
            #endregion
        }

        /// <summary>
        /// Index 4 follows the four inputs and equals the ordinal of Variables.Count.
        /// </summary>
        public struct Output
        {
            // <summary>
            // The row count.
            // </summary>
            [OutputMapping(4, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Inputs come in Input field order, then Count as the only output.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            FromState,
            [Variable(Direction.Input)]
            ToState,
            [Variable(Direction.Input)]
            MachinePrincipal,
            [Variable(Direction.Output)]
            Count
        }
        #endregion
    }
}
