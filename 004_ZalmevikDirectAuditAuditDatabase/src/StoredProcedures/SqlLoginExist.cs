/*
 * Tells the caller whether a SQL Server login with a given name exists. One IF EXISTS statement
 * looks the name up among server principals of type S, which are SQL logins, and sets the @Exist
 * output bit. That bit is copied into the out argument after the command has run through the SQL
 * pipe.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class SqlLoginExist:
        AuditDatabaseStoredProcedure<SqlLoginExist, SqlLoginExist.Input, SqlLoginExist.Output, SqlLoginExist.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.Login)]
            public string Login;

            public Input(string login)
            {
                Login = login;
            }
        }

        public struct Output
        {
            [OutputMapping(Variables.Exist, System.Data.SqlDbType.Bit)]
            public bool Exist;
        }

        public enum Variables
        {
            /// <summary>
            /// Login is the input and Exist the output; the Input and Output structs refer to these
            /// members.
            /// </summary>
            [Variable(Direction.Input)] Login,
            [Variable(Direction.Output)] Exist,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, string login, out bool exist)
        {
            CheckVersion(clientVersion);

            // IF EXISTS (SELECT sys.server_principals.name FROM sys.server_principals WHERE sys.server_principals.type = 'S' AND sys.server_principals.name = @Login) SET @Exist = 1 ELSE SET @Exist = 0
            string sql = " IF EXISTS (SELECT sys.server_principals.name FROM sys.server_principals WHERE sys.server_principals.type = 'S' AND sys.server_principals.name =  @Login  ) SET  @Exist  = 1 ELSE SET  @Exist  = 0 ";

            using (SqlCommand command = CreateCommand(sql))
            {

                // @Login goes in as a parameter, so the name is compared as a value rather than
                // parsed as SQL. @Exist is declared as a bit output so it can be read back after
                // execution.
                command.Parameters.AddRange(new[] {
                    InputParameter("@Login", typeof(string), login),
                    OutputParameter("@Exist", System.Data.SqlDbType.Bit)
                    });

                SqlContext.Pipe.ExecuteAndSend(command);

                // exist must be assigned before being passed by ref. Both branches of the IF set
                // @Exist, so GetValue reads a definite 1 or 0. Example: with no login named x,
                // EXISTS is false, @Exist = 0, and exist is false.
                exist = default(Boolean);

                SqlHelper.GetValue(command, Variables.Exist, ref exist);
            }
        }
    }
}
