/*
 * Moves every Unix session whose state is one of two given states to a new state, and reports how
 * many rows changed. The move can be limited to one machine principal and can skip a
 * comma-separated list of session GUIDs. The procedure turns the exclusion list into numbered
 * parameter names, splices them into a NOT IN prefix and picks one of two UPDATE texts by whether
 * the principal is NULL. It then binds the GUIDs, states and principal and runs the batch through
 * the SQL CLR pipe. The count that @@ROWCOUNT records comes back through the @Count output
 * parameter, which is read into count after execution.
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
    // Class UnixSessionBulkSetState.
    // </summary>
    public class UnixSessionBulkSetState : AuditDatabaseStoredProcedure<UnixSessionBulkSetState, UnixSessionBulkSetState.Input, UnixSessionBulkSetState.Output, UnixSessionBulkSetState.Variables>
    {
        #region StoredProcedure Code

        // <summary>
        // The set all unix sessions state based on current state and machine principal.
        // </summary>
        // <param name="clientVersion">The client version.</param>
        // <param name="machinePrincipal">The machine principal.</param>
        // <param name="excludedSessionIds">The excludedSessionIds.</param>
        // <param name="fromStateA">The state.</param>
        // <param name="fromStateB">The state.</param>
        // <param name="toState">The to state.</param>
        // <param name="count">[Out] The count.</param>
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="collector")]
        public static void StoredProcedure(string clientVersion, [SqlFacet(IsNullable=true)] SqlString machinePrincipal, string excludedSessionIds, System.Int16 fromStateA, System.Int16 fromStateB, System.Int16 toState, out int count)
        {
            CheckVersion(clientVersion);
            // count is an out parameter, so it is assigned here before it is passed by ref at the
            // end; an out parameter must be definitely assigned before that.
            count = 0;
            // Both start empty so that, with no exclusion list, the WHERE clause gets no prefix
            // and the binding loop adds no GUID parameters.
            var sessionIdConditionStatement = string.Empty;
            var tempSessionIds = new string[0];
            if (!string.IsNullOrEmpty(excludedSessionIds))
            {
                // RemoveEmptyEntries drops the blanks that doubled or trailing commas leave, so
                // "id1,,id2," yields two entries; each remaining entry must still parse as a GUID
                // as written.
                tempSessionIds = excludedSessionIds.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                var sessionIdParameters = new string[tempSessionIds.Length];
                for (var i = 0; i < tempSessionIds.Length; ++i)
                {
                    // Names are positional (@SessionId0, @SessionId1, ...) and must match the
                    // names that the binding loop inside the using block builds again with the
                    // same format.
                    sessionIdParameters[i] = string.Format("@SessionId{0}", i);
                }

                // Covers input that was non-empty but held only commas, such as ",,", which leaves
                // zero entries; without this check the text would contain an empty NOT IN ( ).
                if (sessionIdParameters.Length > 0)
                {
                    // The clause ends in AND so it can sit directly in front of the state test;
                    // for two ids it reads [Session].[SessionId] NOT IN ( @SessionId0 ,
                    // @SessionId1 ) AND.
                    sessionIdConditionStatement = string.Format(
                        "[Session].[SessionId] NOT IN ( {0} ) AND", 
                        string.Join(" , ", sessionIdParameters));
                }
            }

            // A NULL principal selects the text without a MachinePrincipal filter, so matching
            // sessions on every machine are updated; otherwise only that principal's sessions
            // change. In both texts SET @Count = @@ROWCOUNT follows the UPDATE directly, so it
            // captures that statement's affected-row count.
            string commandText = machinePrincipal.IsNull
                ? 
                    string.Format(
                        " UPDATE" +
                        " [Session]" +
                        " WITH (ROWLOCK)" +
                        " SET" +
                        " [Session].[State] = @ToState" +
                        " WHERE" +
                        " {0}" +
                        " [Session].[State] IN (@FromStateA, @FromStateB)" +
                        "   " +
                        " SET @Count = @@ROWCOUNT ",
                        sessionIdConditionStatement)
                : 
                    string.Format(
                        " UPDATE" +
                        " [Session]" +
                        " WITH (ROWLOCK)" +
                        " SET" +
                        " [Session].[State] = @ToState" +
                        " WHERE" +
                        " {0}" +
                        " [Session].[State] IN (@FromStateA, @FromStateB)" +
                        " AND" +
                        " [Session].[MachinePrincipal] = @MachinePrincipal" +
                        "  " +
                        " SET @Count = @@ROWCOUNT ",
                        sessionIdConditionStatement);
            
            using(SqlCommand command = CreateCommand(commandText))
            {
                // Each entry is converted with new Guid, so an entry that is not a GUID string
                // throws FormatException before the command runs.
                for(var i = 0; i < tempSessionIds.Length; ++i)
                {
                    command.Parameters.Add(
                        InputParameter(
                            string.Format("@SessionId{0}", i), 
                            typeof(System.Guid), 
                            new Guid(tempSessionIds[i])));
                }

                // The Int16 arguments are cast to SessionState before binding; the cast does not
                // check that the value is a defined member.
                command.Parameters.AddRange(new SqlParameter[]
                {
                    InputParameter("@FromStateA", typeof(SessionState), (SessionState)fromStateA),  
                    InputParameter("@FromStateB", typeof(SessionState), (SessionState)fromStateB),  
                    InputParameter("@ToState", typeof(SessionState), (SessionState)toState),  
                    OutputParameter("@Count", System.Data.SqlDbType.Int, 0)  
                });

                // @MachinePrincipal is bound only in the non-NULL case, the only case whose text
                // references it.
                if (!machinePrincipal.IsNull)
                {
                    command.Parameters.Add(
                        InputParameter("@MachinePrincipal", typeof(System.String), machinePrincipal.Value));     
                }

                // ExecuteAndSend runs the batch and sends any results and messages to the client;
                // the output parameter is filled only once it returns.
                SqlContext.Pipe.ExecuteAndSend(command);
                
                // Copies @Count, addressed through Variables.Count, into the out parameter,
                // replacing the 0 set at the start.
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
            // The machine principal.
            // </summary>
            [InputMapping(0)]
            public System.String MachinePrincipal; 

            // <summary>
            // The session id.
            // </summary>
            [InputMapping(1)]
            public string ExcludedSessionIds;

            // <summary>
            // The state.
            // </summary>
            [InputMapping(2)]
            public SessionState FromStateA;

            // <summary>
            // The state.
            // </summary>
            [InputMapping(3)]
            public SessionState FromStateB;

            // <summary>
            // To state.
            // </summary>
            [InputMapping(4)]
            public SessionState ToState;

            #endregion
    
            #region Methods 
    
            /// <summary>
            /// Stores the arguments in the order of their InputMapping indexes 0 to 4.
            /// </summary>
            public Input(string machinePrincipal, string excludedSessionIds, SessionState fromStateA, SessionState fromStateB, SessionState toState)
            {
                MachinePrincipal = machinePrincipal;
                ExcludedSessionIds = excludedSessionIds;
                FromStateA = fromStateA;
                FromStateB = fromStateB;
                ToState = toState;
            }
    
            #endregion
        }

        /// <summary>
        /// Output index 5 follows the five input indexes and equals the ordinal of Variables.Count.
        /// </summary>
        public struct Output
        {
            // <summary>
            // The row count.
            // </summary>
            [OutputMapping(5, System.Data.SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Members follow the order of the Input fields, with Count last as the only output
        /// variable.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            MachinePrincipal,
            [Variable(Direction.Input)]
            ExcludedSessionIds,
            [Variable(Direction.Input)]
            FromStateA,
            [Variable(Direction.Input)]
            FromStateB,
            [Variable(Direction.Input)]
            ToState,
            [Variable(Direction.Output)]
            Count
        }
        #endregion
    }
}
