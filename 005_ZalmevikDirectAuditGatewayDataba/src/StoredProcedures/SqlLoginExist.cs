/*
 * Reports whether a SQL Server authentication login with the given name exists. One IF EXISTS
 * statement against sys.server_principals, filtered to type 'S', sets the @Exist output bit. That
 * bit is copied into exist after the statement runs through the pipe.
 */
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class SqlLoginExist : GatewayStoredProcedure<SqlLoginExist, SqlLoginExist.Input, SqlLoginExist.Output,
        SqlLoginExist.Variables>
	{
		public enum Variables
		{
			[Variable(Direction.Input)] Login = 0,
			[Variable(Direction.Output)] Exist
		}

		public struct Input
		{
			[InputMapping((int) Variables.Login)] public string Login;

			public Input(string login)
			{
				Login = login;
			}
		}

		public struct Output
		{
			[OutputMapping((int) Variables.Exist, SqlDbType.Bit)] public bool Exist;
		}

		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, string login, out bool exist)
		{
            CheckVersion(clientVersion);

            // Type 'S' limits the match to SQL logins. A Windows login or group with the same name
            // has another type code, so it yields 0.
            var statement = @" IF EXISTS (SELECT sys.server_principals.name FROM sys.server_principals WHERE sys.server_principals.type = 'S' AND sys.server_principals.name =  @Login  ) SET  @Exist  = 1 ELSE SET  @Exist  = 0 ";

			using (var command = CreateCommand(statement))
			{
				command.Parameters.AddRange(new[]
				{
				    InputParameter(@"@Login", typeof(string), login),
                    OutputParameter(@"@Exist", SqlDbType.Bit)
                });

				SqlContext.Pipe.ExecuteAndSend(command);

				// exist is set to false because GetValue takes it by ref. That default remains if
				// GetValue does not overwrite it.
				exist = false;

				SqlHelper.GetValue(command, Variables.Exist, ref exist);
			}
		}
	}
}
