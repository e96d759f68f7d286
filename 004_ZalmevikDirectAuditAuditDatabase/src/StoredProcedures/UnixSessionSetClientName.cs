/*
 * Overwrites the ClientName of the session with the given id in one row-locked UPDATE. Nothing
 * comes back to the caller: Output is empty and the text records no row count. An unknown id
 * simply updates zero rows without any error.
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
    // Class UnixSessionSetClientName.
    // </summary>
    public partial class UnixSessionSetClientName : AuditDatabaseStoredProcedure<UnixSessionSetClientName, UnixSessionSetClientName.Input, UnixSessionSetClientName.Output, UnixSessionSetClientName.Variables>
    {
        /// <summary>
        /// Empty because the procedure has no output parameters and returns no result columns.
        /// </summary>
        public struct Output { }
        #region StoredProcedure Code

        // <summary>
        // The set the client name of unix session which id is specified.
        // </summary>
        // <param name="clientVersion">The client version.</param>
        // <param name="sessionId">The session id.</param>
        // <param name="clientName">Name of the client.</param>
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="collector")]
        public static void StoredProcedure(string clientVersion, System.Guid sessionId, string clientName)
        {
            CheckVersion(clientVersion);
            
            // The text is constant, so it needs no string.Format; both values arrive as bound
            // parameters.
            string commandText = 
                " UPDATE" +
                " [Session]" +
                " WITH (ROWLOCK)" +
                " SET" +
                " [Session].[ClientName] = @ClientName" +
                " WHERE" +
                " [Session].[SessionId] = @SessionId ";   
            
            using(SqlCommand command = CreateCommand(commandText))
            {
                // The whole parameter array goes through DefineReferenceTableColumn, keyed by
                // Variables.ClientName with the value 255, before AddRange receives it.
                command.Parameters.AddRange(new SqlParameter[]
                {
                    InputParameter("@SessionId", typeof(System.Guid), sessionId),  
                    InputParameter("@ClientName", typeof(System.String), clientName)  
                }.DefineReferenceTableColumn(Variables.ClientName, 255));   

                // Runs the update; how many rows changed is not reported back.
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

            // <summary>
            // Name of the client.
            // </summary>
            [InputMapping(1)]
            public System.String ClientName;    
            
            #endregion
    
            #region Methods 
    
            /// <summary>
            /// Stores the arguments in InputMapping order 0 and 1.
            /// </summary>
            public Input(System.Guid sessionId, string clientName)
            {
                SessionId = sessionId;
                ClientName = clientName;
            }
    
            #endregion
        }

        /// <summary>
        /// Two inputs, matching the Input fields in order; there is no output variable.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            ClientName
        }
        #endregion
    }
}
