/*
 * Lists the names of all SQL Server logins, meaning principals of type S in sys.server_principals,
 * as a one-column result set sent straight to the caller. There are no inputs or output
 * parameters; the Output struct maps the single name column to Login.
 */
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class SqlLoginList : AuditDatabaseStoredProcedure<SqlLoginList, SqlLoginList.Input, SqlLoginList.Output, SqlLoginList.Variables>
    {
        public struct Input { } public enum Variables { }
        public struct Output
        {
            [ColumnMapping]
            public string Login;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            // Windows logins and groups have other principal types, so they are left out.
            string sql = Build("SELECT sys.server_principals.name FROM sys.server_principals WHERE sys.server_principals.type = 'S'");

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
