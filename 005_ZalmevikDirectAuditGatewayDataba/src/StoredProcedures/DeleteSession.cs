/*
 * Deletes one recorded session from an audit store database by calling a stored procedure inside
 * that database. An optional client version check and an optional permission check come first. The
 * permission check can reject the call, or end it quietly with count 0 when CanDeleteAuditTrail
 * gives no answer. The database's type picks which procedure is called, the connection string is
 * looked up by the database id, and the affected row count returns through the procedure's @Count
 * output.
 */
using System;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    ///<summary>
    ///void DeleteSession
    ///(
    ///   @ClientVersion           nvarchar(25),           -- always required (even if empty), checked against the version of the component executing the p/stored procedure
    ///   @AuditDatabaseId         bigint,
    ///   @SessionId               uniqueidentifier,
    ///   @CheckVersion            bit,                 -- if false, to skip client version check
    ///   @Count                   int out              -- affected rows
    ///)
    ///</summary>
    public class DeleteSession : GatewayStoredProcedure<DeleteSession, DeleteSession.Input, DeleteSession.Output, DeleteSession.Variables>
    {
        #region Protocol

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditDatabaseId,
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            CheckVersion,
            [Variable(Direction.Input)]
            CheckPermission,
            [Variable(Direction.Output)]
            Count
        }


        public struct Input
        {
            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;
            [InputMapping((int)Variables.CheckVersion)]
            public bool CheckVersion;
            [InputMapping((int)Variables.CheckPermission)]
            public bool CheckPermission;

            public Input(int auditDatabaseId, Guid sessionId, bool checkVersion, bool checkPermission)
            {
                AuditDatabaseId = auditDatabaseId;
                SessionId = sessionId;
                CheckVersion = checkVersion;
                CheckPermission = checkPermission;
            }

        }


        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        #endregion


        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditDatabaseId, Guid sessionId, bool checkVersion, bool checkPermission, out int count)
        {
            if (checkVersion)
            {
                CheckVersion(clientVersion);
            }

            count = 0;

            if (checkPermission)
            {
                bool? allowedAuditTrailPermission = CanDeleteAuditTrail(sessionId, auditDatabaseId);
                // The nullable answer has three outcomes. False raises an unauthorized error, null
                // returns at once with count 0 and nothing deleted, and true falls through to the
                // deletion.
                if (allowedAuditTrailPermission.HasValue && !allowedAuditTrailPermission.Value)
                {
                    RaiseUnauthorizedException("You have no permission to delete this session");
                }
                else if (!allowedAuditTrailPermission.HasValue)
                {
                    return;
                }
            }

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                // The database type decides the procedure name: WindowsAndUnix calls
                // DeleteSession, and Unix calls Version1DeleteSession in the audit store database.
                AuditStoreDatabaseType dbType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                string storeProcName=string.Empty;
                if (dbType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    storeProcName = "DeleteSession";
                }
                else if (dbType == AuditStoreDatabaseType.Unix)
                {
                    storeProcName = "Version1DeleteSession";
                }
                else
                {
                    // This is a plain Exception, not a SqlException, so the catch below does not
                    // handle it and it reaches the caller directly.
                    throw new Exception("Unknown Audit Store database type");
                }

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    //NOTE: if the database is dropped or inaccessible, the following statement will raise an exception
                    connection.Open();

                    // Only the session id is sent; the audit database id serves solely to choose
                    // the connection string and the procedure name.
                    using (SqlCommand cmd = StoredProcedure<StoredProcedures.DeleteSession, Input, Output, Variables>.CreateCommand(connection, storeProcName, true))
                    {
                        cmd.Parameters.Add(new SqlParameter("@SessionId", sessionId));

                        // The called procedure reports affected rows through @Count, which is
                        // copied into count after execution.
                        SqlParameter paramCount = new SqlParameter("@Count", SqlDbType.Int);
                        paramCount.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(paramCount);

                        cmd.ExecuteNonQuery();
                        SqlHelper.GetValue(cmd, Variables.Count, ref count);
                    }
                }
            }
            catch (SqlException exception)
            {
                // The connection string and type lookups sit inside the try too, so SQL errors
                // from them are converted here as well.
                RaiseError(exception);
            }
        }
    }
}
