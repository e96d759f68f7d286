/*
 * Lists the name, SID and type of every member of the managementdb database role and sends the
 * rows straight to the caller through the context pipe. It mirrors CollectorAccountList except for
 * the role name in the WHERE clause. The fields of Output follow the query's column order.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Principal;

    using Microsoft.SqlServer.Server;

    using Zalmevik.DirectAudit.Common.SqlClr;

    public class DatabaseAccountList : AuditDatabaseStoredProcedure<DatabaseAccountList, DatabaseAccountList.Input, DatabaseAccountList.Output, DatabaseAccountList.Variables>
    {
        /// <summary>
        /// Both are empty because the query has no inputs and no output variables.
        /// </summary>
        public struct Input { } public enum Variables { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            var sql = Build(@"SELECT Members.name, Members.sid, Members.type FROM sys.database_role_members 
                        LEFT JOIN sys.database_principals AS Roles ON sys.database_role_members.role_principal_id = Roles.principal_id
                        LEFT JOIN sys.database_principals AS Members ON sys.database_role_members.member_principal_id = Members.principal_id
                        WHERE Roles.name = 'managementdb'");

            // The command gets no parameters, since the fixed query references none.
            using (var command = CreateCommand(sql))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        public struct Output
        {
            [ColumnMapping]
            public string UserName;

            [ColumnMapping]
            public byte[] Sid;

            [ColumnMapping]
            public string Type;
        }
    }
}
