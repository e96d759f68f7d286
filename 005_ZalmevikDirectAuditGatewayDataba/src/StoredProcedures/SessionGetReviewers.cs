/*
 * Serves the reviewer list of one audited session from an audit store database. The client version
 * is checked first, then the caller's replay permission for the session in that audit database.
 * Only a Windows-and-Unix store is accepted, and its SessionGetReviewers procedure is then run
 * with the session id. Input and Variables give the two inputs matching indexes, and Output maps
 * the returned reviewer columns.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class SessionGetReviewers : Zalmevik.DirectAudit.GatewayDatabase.GatewayStoredProcedure<SessionGetReviewers, SessionGetReviewers.Input, SessionGetReviewers.Output, SessionGetReviewers.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int auditDatabaseId,
            Guid sessionId)
        {
            CheckVersion(clientVersion);
            // Reading reviewers needs only replay rights, while SessionSetReviewers in this
            // document also demands status-update and delete rights.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to get reviewers for this session");
            }

            string databaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
            AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
            // Every other store type, Unix included, is rejected here, unlike
            // SessionUpdateComment, which serves Unix stores through a separate procedure.
            if (databaseType != AuditStoreDatabaseType.WindowsAndUnix)
            {
                throw new Exception("Unsupported Audit Store database type");
            }

            using (var connection = new SqlConnection(databaseConnectionString))
            {
                connection.Open();
                using (SqlCommand command = CreateCommand(connection, "SessionGetReviewers", true))
                {
                    // Only the session id is passed on; the audit database id served just to pick
                    // the connection string and store type.
                    command.Parameters.Add(new SqlParameter("@SessionId", sessionId));

                    Execute(command);
                }
            }
        }

        public struct Input
        {
            public Input(int auditDatabaseId, Guid sessionId)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
            }

            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;

            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;
        }

        public struct Output
        {
            /// <summary>
            /// Indexes 2 and 3 select columns of the SessionReviewer table for the reviewer's SID
            /// bytes and trustee type.
            /// </summary>
            [ColumnMapping(typeof(Tables.SessionReviewer), 2)]
            public byte[] ReviewerSid;

            [ColumnMapping(typeof(Tables.SessionReviewer), 3)]
            public int TrusteeType;
        }

        /// <summary>
        /// Each value's number must equal the index used by the matching InputMapping on Input.
        /// </summary>
        public enum Variables
        { 
            [Variable(Direction.Input)]
            AuditDatabaseId = 0,
            [Variable(Direction.Input)]
            SessionId = 1,
        }
    }
}
