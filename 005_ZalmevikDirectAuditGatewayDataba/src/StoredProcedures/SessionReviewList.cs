/*
 * A SQL CLR stored procedure that checks the client version and the caller's right to read a
 * session's audit trail, then forwards a review-list request to the audit store database chosen by
 * id. The store's type picks which procedure to call there, and its connection string comes from
 * the same id. The session id is the only parameter sent, and the command is run through Execute.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class SessionReviewList : GatewayStoredProcedure<SessionReviewList, SessionReviewList.Input,
        SessionReviewList.Output,
        SessionReviewList.Variables>
    {
        public enum Variables
        {
            /// <summary>
            /// AuditDatabaseId is 0 and SessionId takes 1 implicitly; Input's InputMapping
            /// attributes cast these numbers to tie each field to its variable.
            /// </summary>
            [Variable(Direction.Input)] AuditDatabaseId = 0,
            [Variable(Direction.Input)] SessionId
        }

        public struct Input
        {
            [InputMapping((int) Variables.AuditDatabaseId)] public int AuditDatabaseId;

            [InputMapping((int) Variables.SessionId)] public Guid SessionId;

            public Input(int auditDatabaseId, Guid sessionId)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
            }
        }

        public struct Output
        {
            [ColumnMapping] public Guid SessionId;
            [ColumnMapping] public string Auditor;
            [ColumnMapping] public SessionStatus State;
            [ColumnMapping] public DateTime Time;
            [ColumnMapping] public string Comment;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditDatabaseId, Guid sessionId)
        {
            CheckVersion(clientVersion);

            // The permission check uses both ids and comes before any connection to the store is
            // opened.
            if (!CanReadAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to read the review list of this session");
            }
            
            try
            {
                var auditStoreDatabaseType =
                    GetAuditStoreDatabaseTypeById(auditDatabaseId);

                // For any store type other than WindowsAndUnix or Unix, the name stays empty and
                // is passed to CreateCommand as is.
                var procName = string.Empty;

                if (auditStoreDatabaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    procName = @"SessionReviewList";
                }
                else if (auditStoreDatabaseType == AuditStoreDatabaseType.Unix)
                {
                    procName = @"Version1SessionReviewList";
                }

                using (var connection = new SqlConnection(GetAuditStoreDatabaseConnectionString(auditDatabaseId)))
                {
                    connection.Open();

                    using (var command = CreateCommand(connection, procName, true))
                    {
                        // The audit database id is not sent; it only chose the connection above.
                        command.Parameters.Add(new SqlParameter("@SessionId", sessionId));

                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is caught here and passed to RaiseError.
                RaiseError(exception);
            }
        }
    }
}
