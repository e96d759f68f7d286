/*
 * Returns the review history of one session from the status table: rows whose session_id matches,
 * newest first, sent straight to the caller through the SQL pipe. It aliases session_id to
 * SessionId and supplies NULL for Comment, which gives the same five-column shape as
 * SessionReviewList. The Output struct maps the fields by ordinal to UStatus.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class Version1SessionReviewList : AuditDatabaseStoredProcedure<Version1SessionReviewList, Version1SessionReviewList.Input, Version1SessionReviewList.Output, Version1SessionReviewList.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            public Input(Guid sessionId)
            {
                SessionId = sessionId;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(UStatus), 0)]
            public string SessionId;
            [ColumnMapping(typeof(UStatus), 1)]
            public string Auditor;
            [ColumnMapping(typeof(UStatus), 2)]
            public SessionStatus State;
            [ColumnMapping(typeof(UStatus), 3)]
            public DateTime Time;
            /// <summary>
            /// Comment is always null in this result.
            /// </summary>
            [ColumnMapping(typeof(UStatus), 4)]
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

            // NULL AS Comment keeps a fifth column at ordinal 4, so every row's Comment is null;
            // an empty result set comes back when no row matches.
            string sql = "SELECT [status].[session_id] AS SessionId, [status].[Auditor], [status].[State], [status].[Time], NULL AS Comment FROM [status] WHERE [status].[session_id] = @SessionId ORDER BY [status].[Time] DESC";

            using (SqlCommand command = CreateCommand(sql))
            {
                // The Guid goes in as a parameter, not spliced into the SQL text.
                command.Parameters.Add(InputParameter("@SessionId", typeof(Guid), sessionId));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
