/*
 * Creates a SQL Server login with a password. The call is first traced with the password masked,
 * then it is gated by CanManageSQLLogin. The login and password are then written into a CREATE
 * LOGIN statement, which Build and CreateCommand prepare and SqlContext.Pipe executes.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class SqlLoginAdd : GatewayStoredProcedure<SqlLoginAdd, SqlLoginAdd.Input, SqlLoginAdd.Output,
        SqlLoginAdd.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)] Login = 0,
            [Variable(Direction.Input)] Password
        }

        public struct Input
        {
            [InputMapping((int) Variables.Login)] public string Login;

            [MaskTraceValue]
            [InputMapping((int) Variables.Password)] public string Password;

            public Input(string login, string password)
            {
                Login = login;
                Password = password;
            }
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, string login, string password)
        {
            CheckVersion(clientVersion);
            
            // The trace goes through the context connection, which is the caller's own session,
            // and writes sixteen asterisks in place of the password.
            using (var connection = new System.Data.SqlClient.SqlConnection("context connection=true"))
            {
                connection.Open();
                SqlTrace.Trace(connection, "exec SqlLoginAdd @login=N'{0}',@password=N'{1}'", login, "****************");
            }
            
            // Tracing happens before this check, so attempts without permission are traced as
            // well.
            if (!CanManageSQLLogin)
            {
                RaiseUnauthorizedException("You have no permission to execute SqlLoginAdd stored procedure.");
            }

            // Both values are spliced into the statement text. Each ']' in the login becomes ']]'
            // so that the name stays inside the brackets. Each single quote in the password is
            // doubled so that it stays inside the string literal, for example a'b becomes a''b. A
            // null value formats as an empty string.
            var escapedLogin = login == null ? null : login.Replace("]", "]]");
            var escapedPassword = password == null ? null : password.Replace("'", "''");

            var loginString = string.Format(@"CREATE LOGIN [{0}] WITH PASSWORD = '{1}'", escapedLogin, escapedPassword);

            var statment = Build(loginString);

            using (var command = CreateCommand(statment))
            {
                command.Parameters.AddRange(new[]
                {
                    InputParameter(@"@Login", typeof(string), login),
                    InputParameter(@"@Password", typeof(string), password),
                });

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        public struct Output { }
    }
}
