/*
 * Replaces the reviewer list of one audited session in an audit store database. After the client
 * version check, the caller must hold replay, status-update and delete rights on the session. The
 * store must be of the Windows-and-Unix type, and its SessionSetReviewers procedure then receives
 * the session id and the reviewer string unchanged. SQL errors from that call are passed to
 * RaiseError, and Output is empty because nothing is returned.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class SessionSetReviewers : Zalmevik.DirectAudit.GatewayDatabase.GatewayStoredProcedure<SessionSetReviewers, SessionSetReviewers.Input, SessionSetReviewers.Output, SessionSetReviewers.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int auditDatabaseId,
            Guid sessionId,
            string reviewerSids)
        {
            CheckVersion(clientVersion);

            // CanDeleteAuditTrail returns a nullable result, and null counts as denial just like
            // false, so all four conditions must hold for the caller to pass.
            bool? canDeleteAuditTrail = CanDeleteAuditTrail(sessionId, auditDatabaseId);
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId)
                || !CanUpdateAuditTrailStatus(sessionId, auditDatabaseId)
                || !canDeleteAuditTrail.HasValue
                || !canDeleteAuditTrail.Value)
            {
                RaiseUnauthorizedException("You have no permission to set reviewers for this session");
            }

            try
            {
                string databaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                // This plain Exception is thrown inside the try but is not a SqlException, so it
                // leaves the method as is rather than going through RaiseError.
                if (databaseType != AuditStoreDatabaseType.WindowsAndUnix)
                {
                    throw new Exception("Unsupported Audit Store database type");
                }

                using (var connection = new SqlConnection(databaseConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, "SessionSetReviewers", true))
                    {
                        command.Parameters.Add(new SqlParameter("@SessionId", sessionId));
                        // The reviewer SIDs arrive as one string and are forwarded without any
                        // parsing or checking here.
                        command.Parameters.Add(new SqlParameter("@ReviewerSids", reviewerSids));

                        // ExecuteNonQuery fits because no rows or output values are read back.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                RaiseError(ex);
            }
        }

        public struct Input
        {
            public Input(int auditDatabaseId, Guid sessionId, string reviewerSids)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
                ReviewerSids = reviewerSids;
            }

            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;

            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            [InputMapping((int)Variables.ReviewerSids)]
            public string ReviewerSids;
        }

        /// <summary>
        /// Numbers must match the InputMapping indexes on Input; all three variables are inputs.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditDatabaseId = 0,
            [Variable(Direction.Input)]
            SessionId = 1,
            [Variable(Direction.Input)]
            ReviewerSids = 2,
        }
        public struct Output { }
    }
}
