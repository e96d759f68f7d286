/*
 * Creates a SQL Server login with a password. The procedure first writes its own trace entry with
 * the password replaced by asterisks. It then builds a CREATE LOGIN statement that embeds the
 * login as a bracketed identifier and the password as a quoted literal, each escaped by the
 * helpers at the end of the class, and runs it through the SQL pipe. TraceEnable lists this class
 * name as excluded from tracing; the masked entry here is written separately on a context
 * connection.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class SqlLoginAdd :
        AuditDatabaseStoredProcedure<SqlLoginAdd, SqlLoginAdd.Input, SqlLoginAdd.Output, SqlLoginAdd.Variables>
    {
        public struct Output { }
        public struct Input
        {
            [InputMapping((int)Variables.Login)]
            public string Login;

            /// <summary>
            /// Password is the only input field in this group marked with MaskTraceValue.
            /// </summary>
            [InputMapping((int)Variables.Password)]
            [MaskTraceValue]
            public string Password;

            public Input(string login, string password)
            {
                Login = login;
                Password = password;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)] Login,
            [Variable(Direction.Input)] Password
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, string login, string password)
        {
            CheckVersion(clientVersion);

            // A context connection uses the caller's own session inside the server, and that
            // connection is what SqlTrace.Trace is given.
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();

                SqlTrace.Trace(connection, "exec SqlLoginAdd @login=N'{0}',@password=N'{1}'", login, "****************");
            }

            // Example: login a]b becomes [a]]b] and password it's becomes 'it''s', so neither
            // value can close its bracket or quote early.
            string sql = Build(string.Format("CREATE LOGIN [{0}] WITH PASSWORD = '{1}'", EscapeIdentifier(login), EscapeLiteral(password)));

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(new[] {
                    InputParameter("@Login", typeof(string), login),
                    InputParameter("@Password", typeof(string), password)
                    });

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        private static string EscapeIdentifier(string value)
        {
            // Doubling each closing bracket is how T-SQL escapes it inside a [ ] identifier; null
            // passes through as null.
            return value == null ? null : value.Replace("]", "]]");
        }

        private static string EscapeLiteral(string value)
        {
            // Doubling each single quote is how T-SQL escapes it inside a '...' literal; null
            // passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
