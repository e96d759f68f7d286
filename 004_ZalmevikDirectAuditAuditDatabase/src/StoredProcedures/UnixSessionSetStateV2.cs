/*
 * Moves a list of sessions, given as comma-separated GUID strings, from one state to another in
 * one UPDATE and reports how many rows changed. Each id becomes its own numbered parameter inside
 * an IN list. The two states and the @Count output are then bound, and the batch runs through the
 * SQL CLR pipe. Unlike the single-session variant there is no machine principal filter, and a null
 * or empty list returns a count of 0 without running any command.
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
    // Class UnixSessionSetStateV2.
    // </summary>
    public class UnixSessionSetStateV2 : AuditDatabaseStoredProcedure<UnixSessionSetStateV2, UnixSessionSetStateV2.Input, UnixSessionSetStateV2.Output, UnixSessionSetStateV2.Variables>
    {
        #region StoredProcedure Code

        // <summary>
        // The set unix session state based on current state.
        // </summary>
        // <param name="clientVersion">The client version.</param>
        // <param name="sessionIds">The session ids.</param>
        // <param name="fromState">The state.</param>
        // <param name="toState">The to state.</param>
        // <param name="count">[Out] The count.</param>
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="collector")]
        public static void StoredProcedure(string clientVersion, string sessionIds, System.Int16 fromState, System.Int16 toState, out int count)
        {
            CheckVersion(clientVersion);
            // Assigned before the early return because an out parameter must be set on every path
            // out of the method.
            count = 0;
            // A null or empty list ends here with count 0; no command is built or run.
            if (string.IsNullOrEmpty(sessionIds)) { return; }

            // Blank entries from doubled or trailing commas are dropped, so "id1,,id2," gives two
            // ids.
            var tempSessionIds = sessionIds.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            var sessionIdParameters = new string[tempSessionIds.Length];
            for (var i = 0; i < tempSessionIds.Length; ++i)
            {
                // The names @SessionId0, @SessionId1, ... are reused as-is when binding, which
                // keeps the text and the parameters in step.
                sessionIdParameters[i] = string.Format("@SessionId{0}", i);
            }

            // For two ids the condition reads [Session].[SessionId] IN ( @SessionId0 , @SessionId1
            // ). Only rows whose current state equals @FromState change, and @@ROWCOUNT right
            // after the UPDATE counts only those rows. Ids that are unknown or already in another
            // state are not counted, and a duplicated id such as "id1,id1" updates and counts its
            // row once.
            string commandText = 
                " UPDATE" +
                " [Session]" +
                " WITH (ROWLOCK)" +
                " SET" +
                " [Session].[State] = @ToState" +
                " WHERE" +
                " [Session].[SessionId] IN ( " + string.Join(" , ", sessionIdParameters) + " )" +
                " AND" +
                " [Session].[State] = @FromState" +
                "   " +
                " SET @Count = @@ROWCOUNT ";
            
            using(SqlCommand command = CreateCommand(commandText))
            {
                // new Guid throws FormatException on an entry that is not a GUID string, before
                // anything executes.
                for(var i = 0; i < tempSessionIds.Length; ++i)
                {
                    command.Parameters.Add(
                        InputParameter(
                            sessionIdParameters[i], 
                            typeof(System.Guid), 
                            new Guid(tempSessionIds[i])));
                }

                // The Int16 arguments are cast to SessionState without range checks.
                command.Parameters.AddRange(new SqlParameter[]
                {
                    InputParameter("@FromState", typeof(SessionState), (SessionState)fromState),  
                    InputParameter("@ToState", typeof(SessionState), (SessionState)toState),  
                    OutputParameter("@Count", System.Data.SqlDbType.Int, 0)
                });   

                // @Count is readable only after execution returns.
                SqlContext.Pipe.ExecuteAndSend(command);
                                
                // Overwrites the 0 set at the start with the returned row count.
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
            // The session ids.
            // </summary>
            [InputMapping(0)]
            public string SessionIds;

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
            
            #endregion
    
            #region Methods 
    
            /// <summary>
            /// Stores the arguments in InputMapping order 0 to 2.
            /// </summary>
            public Input(string sessionIds, SessionState fromState, SessionState toState)
            {
                SessionIds = sessionIds;
                FromState = fromState;
                ToState = toState;
            }
    
            #endregion
        }

        /// <summary>
        /// Index 3 follows the three inputs and equals the ordinal of Variables.Count.
        /// </summary>
        public struct Output
        {
                        // <summary>
            // The row count.
            // </summary>
            [OutputMapping(3, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Inputs come in Input field order, with Count last as the only output.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionIds,
            [Variable(Direction.Input)]
            FromState,
            [Variable(Direction.Input)]
            ToState,
            [Variable(Direction.Output)]
            Count
        }
        #endregion
    }
}
