/*
 * Adds a principal to the collector database role and reports a count back. The stored procedure
 * checks the client version, builds one T-SQL batch from fragments, runs it through the context
 * pipe and then reads the Count variable into its out parameter. For Windows accounts the batch
 * first creates a server login if none exists. It then creates a database user of the same name if
 * none exists and adds that user to collector. Input, Output and Variables list the user name and
 * flag going in and the count coming out.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Principal;

    using Microsoft.SqlServer.Server;

    using Zalmevik.DirectAudit.Common.SqlClr;

    public class CollectorAccountAdd : AuditDatabaseStoredProcedure<CollectorAccountAdd, CollectorAccountAdd.Input, CollectorAccountAdd.Output, CollectorAccountAdd.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, string username, bool isWindowsAuthentication, out int count)
        {
            CheckVersion(clientVersion);
            // Doubling each closing bracket lets the name sit inside [ ] in the SQL text, so a]b
            // becomes [a]]b]. A null name stays null, and string.Format renders it as empty
            // brackets.
            var quotedUserName = username == null ? null : username.Replace("]", "]]");
            //We will default to SQL auth if windows group, nothing will ever be permitted.
            var loginSql = string.Empty;
            if (isWindowsAuthentication)
            {
                // The empty CATCH swallows any error from CREATE LOGIN, so a failed login creation
                // does not stop the rest of the batch.
                loginSql = Build(
                     @"BEGIN TRY",
                     @"IF NOT EXISTS(SELECT name from sys.server_principals WHERE name =", Variables.UserName,
                     @")",
                     string.Format(@"BEGIN CREATE LOGIN [{0}] FROM WINDOWS END", quotedUserName),
                     @"END TRY",
                     @"BEGIN CATCH END CATCH"
                     );
            }

            // Count starts at 0 and is set again only from @@ROWCOUNT right after
            // sp_addrolemember. That call sits outside any TRY block, so its errors reach the
            // caller, while errors from CREATE USER are swallowed.
            var sql = Build(
                @"SET", Variables.Count, "= 0",
                loginSql,
                @"BEGIN TRY",
                @"IF NOT EXISTS(SELECT name from sys.database_principals WHERE name =", Variables.UserName,
                @")",
                @"BEGIN",
                string.Format(@"CREATE USER [{0}]",
                    quotedUserName),
                @"END",
                @"END TRY",
                @"BEGIN CATCH END CATCH",
                string.Format(@"EXEC sp_addrolemember 'collector', [{0}]",
                    quotedUserName),
                @"SET", Variables.Count, @"=@@ROWCOUNT"
                );

            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(username, isWindowsAuthentication)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // count must be definitely assigned before it can be passed by ref.
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public string UserName;

            [InputMapping(1)]
            public bool IsWindowsAuthentication;

            public Input(string username, bool isWindowsAuthentication)
            {
                this.UserName = username;
                this.IsWindowsAuthentication = isWindowsAuthentication;
            }
        }

        public struct Output
        {
            /// <summary>
            /// The indices 0, 1 and 2 line up with username, isWindowsAuthentication and count, the
            /// procedure parameters that follow clientVersion.
            /// </summary>
            [OutputMapping(2, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            UserName,

            [Variable(Direction.Input)]
            IsWindowsAuthentication,

            [Variable(Direction.Output)]
            Count,
        }
    }
}
