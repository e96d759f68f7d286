/*
 * Stores one command-line argument for a session as a row in the Argument table, keyed by session
 * id and sequence number. The argument is cut to at most 128 characters before it is bound. The
 * insert runs through ExecuteNonQuery on a context connection the method opens itself, so no
 * result is piped back to the caller. A SqlException from this work is handed to
 * HandleSessionOperationException together with the session id and the Unix session type.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public partial class UnixSessionAddArgument : AuditDatabaseStoredProcedure<UnixSessionAddArgument, UnixSessionAddArgument.Input, UnixSessionAddArgument.Output, UnixSessionAddArgument.Variables>
    {
        public struct Output { }
        #region Input and output schema declarations
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,

            [Variable(Direction.Input)]
            Sequence,

            [Variable(Direction.Input)]
            Argument,
        }

        public struct Input
        {
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            [InputMapping((int)Variables.Sequence)]
            public Int32 Sequence;

            [InputMapping((int)Variables.Argument)]
            public String Argument;

            public Input(Guid sessionId, int sequence, string argument)
            {
                SessionId = sessionId;
                Sequence = sequence;
                Argument = argument;
            }
        }
        #endregion Input and output schema declarations

        /// <summary>
        /// This is the character limit used only by the truncation in StoredProcedure.
        /// </summary>
        private static readonly int argumentColumnLength = 128;

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
        public static void StoredProcedure(
                                            string clientVersion,
                                            Guid sessionId,
                                            Int32 sequence,
                                            String argument)
        {
            CheckVersion(clientVersion);
            // A null or empty argument passes through unchanged. Otherwise only the first 128
            // characters are kept: a 300-character argument keeps characters 0 to 127, and a
            // 40-character argument is left whole because Math.Min picks 40.
            argument = string.IsNullOrEmpty(argument) ? argument : argument.Substring(0, Math.Min(argument.Length, argumentColumnLength));

            string sqlCommand = "INSERT INTO  [Argument]  (   [Argument].[SessionId] ,  [Argument].[Sequence] ,  [Argument].[Arg]   ) VALUES (   @SessionId ,  @Sequence ,  @Argument   ); ";

            try
            {
                // A "context connection=true" connection runs on the caller's own session inside
                // SQL Server; it is opened and disposed within this block.
                using (SqlConnection clientConnection = new SqlConnection("context connection=true"))
                {
                    clientConnection.Open();
                    using(SqlCommand command = CreateCommand(clientConnection, sqlCommand))
                    {
                        command.Parameters.AddRange(new SqlParameter[] {
                            InputParameter("@SessionId", typeof(Guid), sessionId),
                            InputParameter("@Sequence", typeof(Int32), sequence),
                            InputParameter("@Argument", typeof(String), argument),
                            });

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught here; any other exception leaves the procedure
                // unhandled.
                HandleSessionOperationException(ex, sessionId, SessionType.Unix);
            }
        }
    }
}
