/*
 * Returns the review history of one session as a result set: every row of the Status table whose
 * SessionId matches, newest first. The Output struct ties each field to a column ordinal of
 * Status, and those ordinals must follow the order of the SELECT list. The rows are streamed
 * straight to the caller through the SQL pipe, so the method itself returns nothing.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class SessionReviewList : AuditDatabaseStoredProcedure<SessionReviewList, SessionReviewList.Input, SessionReviewList.Output, SessionReviewList.Variables>
    {
        public struct Input
        {
            /// <summary>
            /// The single input maps to the SessionId variable; the constructor assigns it because
            /// a C# struct constructor must set every field.
            /// </summary>
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            public Input(Guid sessionId)
            {
                SessionId = sessionId;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(Status), 0)]
            public string SessionId;
            [ColumnMapping(typeof(Status), 1)]
            public string Auditor;
            [ColumnMapping(typeof(Status), 2)]
            public SessionStatus State;
            [ColumnMapping(typeof(Status), 3)]
            public DateTime Time;
            [ColumnMapping(typeof(Status), 4)]
            public string Comment;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] SessionId
        }


        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, Guid sessionId)
        {
            CheckVersion(clientVersion);

            // ORDER BY Time DESC puts the latest status first; a session with no rows yields an
            // empty result set rather than an error.
            string sql = "SELECT [Status].[SessionId], [Status].[Auditor], [Status].[State], [Status].[Time], [Status].[Comment] FROM [Status] WHERE [Status].[SessionId] = @SessionId ORDER BY [Status].[Time] DESC";

            using (SqlCommand command = CreateCommand(sql))
            {
                // The Guid goes in as a parameter, not spliced into the SQL text.
                command.Parameters.Add(InputParameter("@SessionId", typeof(Guid), sessionId));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
