/*
 * Sets the comment on one audited session and reports a count returned by the store. After the
 * client version check and a status-update permission check, the audit store's type decides which
 * store procedure runs. A Windows-and-Unix store uses SessionUpdateComment, and a Unix store uses
 * Version1SessionUpdateComment. The session id and comment go in, an integer output parameter
 * comes back into count, and SQL errors are handed to RaiseError. Output and Variables describe
 * that same count as output index 3.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class SessionUpdateComment : Zalmevik.DirectAudit.GatewayDatabase.GatewayStoredProcedure<SessionUpdateComment, SessionUpdateComment.Input, SessionUpdateComment.Output, SessionUpdateComment.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int auditDatabaseId,
            Guid sessionId,
            string comment,
            out int count)
        {
            CheckVersion(clientVersion);
            // Comments need only status-update rights, fewer than SessionSetReviewers in this
            // document demands.
            if (!CanUpdateAuditTrailStatus(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to update the comment of this session");
            }

            // count is an out parameter, so it must be assigned before the try; otherwise the
            // catch path could leave the method with it unassigned, which C# rejects. It stays 0
            // if the call fails before the value is read.
            count = 0;
            try
            {
                string databaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                // The empty string is only a starting value; every path that reaches the command
                // either sets a name or throws.
                string procName = string.Empty;
                if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    procName = "SessionUpdateComment";
                }
                else if (databaseType == AuditStoreDatabaseType.Unix)
                {
                    procName = "Version1SessionUpdateComment";
                }
                else
                {
                    // Not a SqlException, so it bypasses the catch below and propagates unchanged.
                    throw new Exception("Unknown Audit Store database type");
                }

                using (var connection = new SqlConnection(databaseConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, procName, true))
                    {
                        command.Parameters.Add(new SqlParameter("@SessionId", sessionId));
                        command.Parameters.Add(new SqlParameter("@Comment", comment));
                        // Declared with Output direction so the store procedure can write its
                        // count into it.
                        SqlParameter outputCountParameter = new SqlParameter("@Count", SqlDbType.Int);
                        outputCountParameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(outputCountParameter);

                        command.ExecuteNonQuery();
                        // Must come after ExecuteNonQuery, since ADO.NET fills output parameter
                        // values only once the command has run; SqlHelper.GetValue is given
                        // Variables.Count and receives count by reference.
                        SqlHelper.GetValue(command, Variables.Count, ref count);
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
            public Input(int auditDatabaseId, Guid sessionId, string comment)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
                Comment = comment;
            }

            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;

            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            [InputMapping((int)Variables.Comment)]
            public string Comment;
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditDatabaseId = 0,
            [Variable(Direction.Input)]
            SessionId = 1,
            [Variable(Direction.Input)]
            Comment = 2,
            /// <summary>
            /// The only output variable; its index 3 follows the three inputs numbered 0 to 2.
            /// </summary>
            [Variable(Direction.Output)]
            Count = 3,
        }
    }
}
