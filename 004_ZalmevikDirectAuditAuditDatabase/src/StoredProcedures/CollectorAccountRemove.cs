/*
 * Takes a principal out of the collector role and drops its database user once it belongs to no
 * role at all. When the name owns the database, it signals an owner error through
 * RaiseInvalidDatabaseOwnerRemoveException. One T-SQL batch does the work and reports back through
 * two outputs: Count, which is read through SqlHelper, and a hand-added @dbOwner flag that decides
 * whether the error is raised.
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

    public class CollectorAccountRemove : AuditDatabaseStoredProcedure<CollectorAccountRemove, CollectorAccountRemove.Input, CollectorAccountRemove.Output, CollectorAccountRemove.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, string username, out int count)
        {
            CheckVersion(clientVersion);
            // This uses the same bracket escaping as the add procedure, so a]b becomes [a]]b] in
            // DROP USER.
            var quotedUserName = username == null ? null : username.Replace("]", "]]");

            // The owner test compares the database's owner_sid with SUSER_SID of the name. Setting
            // @dbOwner to 0 up front keeps it non-null on the non-owner path, which the int cast
            // after execution relies on. The check before DROP USER matches memberships in any
            // role, so a user still in managementdb or another role keeps its database user.
            var sql = Build(
                @"SET", Variables.Count, "= 0",
                @"SET @dbOwner = 0",
                @"IF NOT EXISTS(SELECT owner_sid FROM sys.databases WHERE name = DB_NAME() AND owner_sid = suser_sid(", Variables.UserName,
                @"))",
                @"BEGIN",
                @"EXEC sp_droprolemember 'collector',", Variables.UserName,
                @"SET", Variables.Count, @"= @@ROWCOUNT",
                @"IF NOT EXISTS(SELECT Roles.name FROM sys.database_role_members",
                @"LEFT JOIN sys.database_principals AS Roles ON sys.database_role_members.role_principal_id = Roles.principal_id",
                @"LEFT JOIN sys.database_principals AS Members ON sys.database_role_members.member_principal_id = Members.principal_id",
                @"WHERE Members.name = ", Variables.UserName,
                @")",
                @"BEGIN",
                string.Format(@"DROP USER [{0}]", quotedUserName),
                @"END",
                @"END",
                @"ELSE",
                @"BEGIN",
                @"SET @dbOwner = 1",
                @"END"
                );

            using (var command = CreateCommand(sql))
            {
                // This parameter is not part of Input or Variables, so it is added and read by its
                // literal name.
                var outParam = new SqlParameter("@dbOwner", SqlDbType.Int);
                outParam.Direction = ParameterDirection.Output;
                command.Parameters.Add(outParam);

                command.Parameters.AddRange(Parameters(new Input(username)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // @dbOwner is 1 only when the name owns the current database. In that case nothing
                // was dropped and Count stays 0.
                int dbOwner = (int)command.Parameters["@dbOwner"].Value;

                if(dbOwner == 1)
                {
                    RaiseInvalidDatabaseOwnerRemoveException();
                }
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public string UserName;

            public Input(string username)
            {
                this.UserName = username;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            UserName,
            [Variable(Direction.Output)]
            Count,
        }
    }
}
