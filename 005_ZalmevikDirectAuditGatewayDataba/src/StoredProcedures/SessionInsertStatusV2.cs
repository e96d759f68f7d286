/*
 * Records a review status, together with a comment, for one audit session in the audit store
 * chosen by auditDatabaseId. The version check, the permission check, the use of the caller's SID
 * as auditor, and the choice of procedure by store type follow the same path as the status insert
 * without a comment. The Comment input reaches only the WindowsAndUnix procedure,
 * SessionInsertStatusV2. A Unix store is routed to Version1SessionInsertStatus, which is called
 * without it. SQL errors from the store go through RaiseError.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class SessionInsertStatusV2 : GatewayStoredProcedure<SessionInsertStatusV2, SessionInsertStatusV2.Input
        , SessionInsertStatusV2.Output, SessionInsertStatusV2.Variables>
    {
        /// <summary>
        /// Comment sits before the outputs, so the indexes run AuditDatabaseId 0, SessionId 1,
        /// Status 2, Time 3, Comment 4, AuditorSid 5 and Count 6. Every mapping below relies on
        /// these values, so inserting a member shifts all the members after it.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)] AuditDatabaseId = 0,
            [Variable(Direction.Input)] SessionId,
            [Variable(Direction.Input)] Status,
            [Variable(Direction.Input)] Time,
            [Variable(Direction.Input)] Comment,
            [Variable(Direction.Output)] AuditorSid,
            [Variable(Direction.Output)] Count
        }

        public struct Input
        {
            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;

            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;

            [InputMapping((int)Variables.Status)]
            public SessionStatus Status;

            [InputMapping((int)Variables.Time)]
            public DateTime Time;

            [InputMapping((int)Variables.Comment)]
            public string Comment;

            public Input(int auditDatabaseId, Guid sessionId, SessionStatus status, DateTime time, string comment)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
                Status = status;
                Time = time;
                Comment = comment;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.AuditorSid, SqlDbType.NVarChar, 255)]
            public string AuditorSid;

            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditDatabaseId, Guid sessionId, byte status,
            DateTime time, string comment, out string auditorSid, out int count)
        {
            CheckVersion(clientVersion);

            // The permission is checked against the session and its store before any connection to
            // the audit store is opened.
            if (!CanUpdateAuditTrailStatus(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to update the status of this session");
            }

            // Count starts at 0 so that the out parameter is assigned on every path, including the
            // catch branch.
            count = 0;

            // The binary SID at UserSid, read from offset 0, becomes its S-1-... string. That
            // string is both sent as @AuditorSid and returned to the caller.
            auditorSid = new SecurityIdentifier(UserSid, 0).ToString();
            
            try
            {
                var auditStoreDatabaseConnectionString =
                    GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                
                var auditStoreDatabaseType =
                    GetAuditStoreDatabaseTypeById(auditDatabaseId);

                var procName = string.Empty;

                // Any store type other than the two handled here throws a plain Exception, which
                // escapes the SqlException catch.
                if (auditStoreDatabaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    procName = @"SessionInsertStatusV2";
                }
                else if (auditStoreDatabaseType == AuditStoreDatabaseType.Unix)
                {
                    procName = @"Version1SessionInsertStatus";
                }
                else
                {
                    throw new Exception(@"Unknown Audit Store database type");
                }

                // A separate connection to the selected store is opened with its own connection
                // string.
                using (var connection = new SqlConnection(auditStoreDatabaseConnectionString))
                {
                    connection.Open();

                    using (var command = CreateCommand(connection, procName, true))
                    {
                        command.Parameters.Add(new SqlParameter("@SessionId", sessionId));

                        command.Parameters.Add(new SqlParameter("@Status", status));

                        command.Parameters.Add(new SqlParameter("@Time", time));

                        command.Parameters.Add(new SqlParameter("@AuditorSid", auditorSid));

                        // The same type test as above decides the parameter list. For a Unix store
                        // @Comment is never added, so a comment sent for that store is not passed
                        // on.
                        if (auditStoreDatabaseType == AuditStoreDatabaseType.WindowsAndUnix)
                        {
                            command.Parameters.Add(new SqlParameter("@Comment", comment));
                        }

                        var countParam = new SqlParameter("@Count", SqlDbType.Int);
                        countParam.Direction = ParameterDirection.Output;
                        command.Parameters.Add(countParam);

                        command.ExecuteNonQuery();

                        // The @Count output is readable only after the command has executed.
                        SqlHelper.GetValue(command, Variables.Count, ref count);
                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is converted here. Other exceptions propagate as they are.
                RaiseError(exception);
            }
        }
    }
}
