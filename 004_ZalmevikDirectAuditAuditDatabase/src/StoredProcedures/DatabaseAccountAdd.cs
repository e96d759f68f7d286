/*
 * Adds a principal to the managementdb database role, following the same flow as the collector add
 * procedure with one extra branch for the database owner. After the version check a single batch
 * optionally creates a Windows login. Then, unless the name maps to the owner of the current
 * database, it creates a database user if one is missing and adds it to managementdb. Count
 * reports the outcome and is read back after the pipe runs the command.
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

    public class DatabaseAccountAdd : AuditDatabaseStoredProcedure<DatabaseAccountAdd, DatabaseAccountAdd.Input, DatabaseAccountAdd.Output, DatabaseAccountAdd.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, string username, bool isWindowsAuthentication, out int count)
        {
            CheckVersion(clientVersion);
            // Closing brackets are doubled so the name can be bracket-quoted in CREATE LOGIN,
            // CREATE USER and sp_addrolemember.
            var quotedUserName = username == null ? null : username.Replace("]", "]]");
            //We will default to SQL auth if windows group, nothing will ever be permitted.
            var loginSql = string.Empty;
            if (isWindowsAuthentication)
            {
                // Login creation runs before the owner test, so a Windows login may be created
                // even when the name turns out to own the database. The empty CATCH swallows any
                // error from it.
                loginSql = Build(
                     @"BEGIN TRY",
                     @"IF NOT EXISTS(SELECT name from sys.server_principals WHERE name =", Variables.UserName,
                     @")",
                     string.Format(@"BEGIN CREATE LOGIN [{0}] FROM WINDOWS END", quotedUserName),
                     @"END TRY",
                     @"BEGIN CATCH END CATCH"
                     );
            }

            // The owner path skips the user and role steps and sets Count to 1. Otherwise Count
            // takes @@ROWCOUNT right after sp_addrolemember. Errors from sp_addrolemember are
            // outside TRY and are not swallowed, unlike those from CREATE USER.
            var sql = Build(
                @"SET", Variables.Count, "= 0",
                loginSql,
                @"IF NOT EXISTS(SELECT sys.databases.owner_sid from sys.databases where sys.databases.name = DB_NAME() and sys.databases.owner_sid = SUSER_SID(", Variables.UserName,
                @"))",
                @"BEGIN",
                @"BEGIN TRY",
                @"IF NOT EXISTS(SELECT name from sys.database_principals WHERE name =", Variables.UserName,
                @")",
                @"BEGIN",
                string.Format(@"CREATE USER [{0}]",
                    quotedUserName),
                @"END",
                @"END TRY",
                @"BEGIN CATCH END CATCH",
                string.Format(@"EXEC sp_addrolemember 'managementdb', [{0}]",
                    quotedUserName),
                @"SET", Variables.Count, @"=@@ROWCOUNT",
                @"END",
                @"ELSE SET",
                Variables.Count, "=1");

            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(username, isWindowsAuthentication)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // count must be assigned before it is passed by ref.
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
