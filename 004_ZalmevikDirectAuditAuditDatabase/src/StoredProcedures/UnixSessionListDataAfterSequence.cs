using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    // <summary>
    // Class UnixSessionListDataAfterSequence.
    // </summary>
    public class UnixSessionListDataAfterSequence : AuditDatabaseStoredProcedure<UnixSessionListDataAfterSequence, UnixSessionListDataAfterSequence.Input, UnixSessionListDataAfterSequence.Output, UnixSessionListDataAfterSequence.Variables>
    {
        #region StoredProcedure Code

        // <summary>
        // The get raw data list which are behind target sequence.
        // </summary>
        // <param name="clientVersion">The client version.</param>
        // <param name="sessionId">The session id.</param>
        // <param name="sequence">The sequence.</param>
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid, ExecuteBy="collector")]
        public static void StoredProcedure(string clientVersion, System.Guid sessionId, int sequence)
        {
            // The version check runs before the query is built, so an unsupported client gets no
            // data.
            CheckVersion(clientVersion);
            
            // A null ScreenWidth is returned as 80 and a null ScreenHeight as 25, so callers
            // always get an int. Rows strictly after the given sequence come back in ascending
            // order, so passing 0 returns every later row.
            string commandText = string.Format(            
                " SELECT" +
                " [RawData].[Type]" +
                " , " + 
                " ISNULL( [RawData].[ScreenWidth] , {0} )" +
                " , " +
                " ISNULL( [RawData].[ScreenHeight] , {1} )" +
                " , " +
                " [RawData].[TerminalData]" +
                " FROM" +
                " [RawData]" +
                " WITH(NOLOCK)" +
                " WHERE" +
                " [RawData].[SessionId] = @SessionId" +
                " AND" +
                " [RawData].[Sequence] > @Sequence" +
                " ORDER BY" +
                " [RawData].[Sequence] ASC ",
                80,
                25);
            
            using(SqlCommand command = CreateCommand(commandText))
            {
                command.Parameters.AddRange(new SqlParameter[]
                {
                    InputParameter("@SessionId", typeof(System.Guid), sessionId),  
                    InputParameter("@Sequence", typeof(System.Int32), sequence)  
                });   

                // The rows go straight to the caller's pipe in sequence order; if no later rows
                // exist, the result set is empty.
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
            // The sequence.
            // </summary>
            [InputMapping(1)]
            public int Sequence;    
            
            #endregion
    
            #region Methods 
    
            public Input(System.Guid sessionId, int sequence)
            {
                SessionId = sessionId;
                this.Sequence = sequence;
            }
    
            #endregion
        }

        /// <summary>
        /// The Output field order matches the SELECT column order: Type, width, height, data.
        /// </summary>
        public struct Output
        {              
            // <summary>
            // The type.
            // </summary>
            [ColumnMapping(typeof(RawData), 5)]
            public System.Int32 Type;

            // <summary>
            // The screen width.
            // </summary>
            [ColumnMapping(typeof(RawData), 6)]
            public System.Int32 ScreenWidth;

            // <summary>
            // The screen height.
            // </summary>
            [ColumnMapping(typeof(RawData), 7)]
            public System.Int32 ScreenHeight;

            // <summary>
            // The terminal data.
            // </summary>
            [ColumnMapping(typeof(RawData), 10)]
            public System.Byte[] TerminalData;
        }

        /// <summary>
        /// Variable order must match the InputMapping indexes in Input.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            Sequence
        }
        #endregion
    }
}
