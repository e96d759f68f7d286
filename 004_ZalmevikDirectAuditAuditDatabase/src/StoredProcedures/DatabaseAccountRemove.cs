/*
 * Removes a user from the current database. The user is taken out of the managementdb role and
 * then dropped once no role memberships remain, unless the user owns the database. One T-SQL batch
 * does the work and reports two results: the Count output and a hand-declared @dbOwner flag, which
 * is checked before Count is read.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;

    public class DatabaseAccountRemove : AuditDatabaseStoredProcedure<DatabaseAccountRemove, DatabaseAccountRemove.Input, DatabaseAccountRemove.Output, DatabaseAccountRemove.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            UserName,
            [Variable(Direction.Output)]
            Count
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

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, string username, out int count)
        {
            CheckVersion(clientVersion);
            // Count starts at 0 and is replaced by @@ROWCOUNT only after sp_droprolemember, so an
            // owner gets 0. DROP USER takes a name, not a variable, so the name is spliced in as a
            // bracketed identifier with each ] doubled: a]b becomes [a]]b].
            string query = Build("SET", Variables.Count, @"= 0
SET @dbOwner = 0
IF NOT EXISTS(SELECT owner_sid FROM sys.databases WHERE name = DB_NAME() AND owner_sid = suser_sid(", Variables.UserName, @"))
BEGIN
EXEC sp_droprolemember 'managementdb',", Variables.UserName, @"
SET", Variables.Count, @"= @@ROWCOUNT
IF NOT EXISTS(SELECT Roles.name FROM sys.database_role_members
LEFT JOIN sys.database_principals AS Roles ON sys.database_role_members.role_principal_id = Roles.principal_id
LEFT JOIN sys.database_principals AS Members ON sys.database_role_members.member_principal_id = Members.principal_id
WHERE Members.name = ", Variables.UserName, @")
BEGIN
DROP USER [" + (username ?? string.Empty).Replace("]", "]]") + @"]
END
END
ELSE
BEGIN
SET @dbOwner = 1
END");
            using (SqlCommand command = CreateCommand(query))
            {
                //
                // Create local variables
                //
                SqlParameter dbOwner = new SqlParameter("@dbOwner", SqlDbType.Int);
                // @dbOwner is not in Variables, so it is added by hand as an output. The batch
                // sets it to 0 first and to 1 only for the owner.
                dbOwner.Direction = ParameterDirection.Output;
                command.Parameters.Add(dbOwner);

                //
                // Add Parameters
                //
                command.Parameters.AddRange(Parameters(new Input(username)));

                //
                // Execute command
                //
                SqlContext.Pipe.ExecuteAndSend(command);

                // In the owner case the batch skipped the role and user removal, so this check
                // runs after execution with nothing removed.
                int dbowner = (int)command.Parameters["@dbOwner"].Value;
                if (1 == dbowner)
                {
                    RaiseInvalidDatabaseOwnerRemoveException();
                }

                //
                // Get OUTPUT values
                //
                count = 0;
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
    }
}
