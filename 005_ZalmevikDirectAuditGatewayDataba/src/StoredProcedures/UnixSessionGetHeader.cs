/*
 * Fetches the header of one Unix session (user name, machine name, start time and end time) and
 * hands it back through output parameters rather than a result set. After the version and replay
 * permission checks, the out values receive defaults and the store type picks which Session column
 * holds the session id. A single SELECT then assigns the row's values to T-SQL output variables.
 * The command runs with ExecuteNonQuery, and SqlHelper.GetValue copies each output parameter into
 * the matching out argument, keyed by the Variables enum.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{

    public class UnixSessionGetHeader : GatewayStoredProcedure<UnixSessionGetHeader, UnixSessionGetHeader.Input, UnixSessionGetHeader.Output, UnixSessionGetHeader.Variables>
    {
        [SqlProcedure(Name = "UnixSessionGetHeader")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, out string username, out string machineName, out DateTime startTime, [SqlFacet(IsNullable = true)] out SqlDateTime endTime)
        {
            CheckVersion(clientVersion);

            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }
            // C# requires each out parameter to be assigned on every path that returns normally,
            // and the catch path leaves them untouched, so defaults are set before the try block.
            username = String.Empty;
            machineName = String.Empty;
            startTime = DateTime.MinValue;
            endTime = SqlDateTime.Null;
            // Query the database
            try
            {
                string databaseConnectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType databaseType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                // WindowsAndUnix stores match on [Session].[SessionId], Unix-only stores on
                // [Session].[Id]; the chosen string is spliced into the query as {0}.
                string sessionIdConditonColumn = " [Session].[Id] ";
                if (databaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    sessionIdConditonColumn = " [Session].[SessionId] ";
                }
                else if (databaseType == AuditStoreDatabaseType.Unix)
                {
                    sessionIdConditonColumn = " [Session].[Id] ";
                }
                else
                {
                    // Not a SqlException, so it escapes the catch below.
                    throw new Exception("Unknown Audit Store type");
                }
                // @EndTime is set to 0 first because a variable-assigning SELECT that matches no
                // row leaves the variables unchanged, so for an unknown session @EndTime comes
                // back as 0. When a row matches, [EndTime] overwrites the 0, with NULL for a
                // session that has not ended.
                string commandString = String.Format(
                     " SET  @EndTime  = ((0)) " +
                     " SELECT " +
                     " @User  =  [Session].[UserName]  , " +
                     " @Machine  =  [Session].[MachineName]  , " +
                     " @StartTime  =  [Session].[StartTime]  , " +
                     " @EndTime  =  [Session].[EndTime] " +
                     " FROM  [Session]  WITH (NOLOCK) " +
                     " WHERE  {0}  =  @SessionId ", sessionIdConditonColumn
                );
                using (SqlConnection connection = new SqlConnection(databaseConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, commandString))
                    {
                        command.Parameters.AddRange(new SqlParameter[] {
                        InputParameter("@SessionId", typeof(Guid), sessionId),
                        InputParameter("@AuditDatabaseId", typeof(int), auditDatabaseId),
                        OutputParameter("@User", SqlDbType.NVarChar, 255),
                        OutputParameter("@Machine", SqlDbType.NVarChar, 255),
                        OutputParameter("@StartTime", SqlDbType.DateTime, 0),
                        OutputParameter("@EndTime", SqlDbType.DateTime, 0)
                    });
                        // ExecuteNonQuery fits because the SELECT only assigns variables and
                        // returns no rows; the output values are read only after it completes.
                        command.ExecuteNonQuery();
                        SqlHelper.GetValue<string>(command, Variables.User, ref username);
                        SqlHelper.GetValue<string>(command, Variables.Machine, ref machineName);
                        SqlHelper.GetValue<DateTime>(command, Variables.StartTime, ref startTime);
                        // EndTime is read as SqlDateTime so a NULL end time can be returned, which
                        // the SqlFacet on the endTime parameter permits.
                        SqlHelper.GetValue<SqlDateTime>(command, Variables.EndTime, ref endTime);
                    }
                }
            }
            catch (SqlException exception)
            {
                RaiseError(exception);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;
            [InputMapping(1)]
            public int AuditDatabaseId;
            public Input(Guid sessionId, int auditDatabaseId)
            {
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
            }
        }

        public struct Output
        {
            [OutputMapping(2, SqlDbType.NVarChar, 255)]
            public String User;
            [OutputMapping(3, SqlDbType.NVarChar, 255)]
            public String Machine;
            [OutputMapping(4, SqlDbType.DateTime)]
            public DateTime StartTime;
            /// <summary>
            /// Nullable because a session's end time may be NULL.
            /// </summary>
            [OutputMapping(5, SqlDbType.DateTime)]
            public DateTime? EndTime;
        }

        public enum Variables
        {
            [Variable(Direction.Input)] SessionId,
            [Variable(Direction.Input)] AuditDatabaseId,
            [Variable(Direction.Output)] User,
            [Variable(Direction.Output)] Machine,
            [Variable(Direction.Output)] StartTime,
            [Variable(Direction.Output)] EndTime
        }
    }
}
