/*
 * Lists the names of all logins of type 'S' in sys.server_principals, which are SQL Server
 * authentication logins. The names are sent as a result set straight to the caller through the
 * pipe. It takes no inputs and has no output variables beyond the client version check, which is
 * why Input and Variables are empty.
 */
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public partial class SqlLoginList : GatewayStoredProcedure<SqlLoginList, SqlLoginList.Input, SqlLoginList.Output,
        SqlLoginList.Variables>
	{
		
		public struct Output
		{
			/// <summary>
			/// Maps the single name column of the result set.
			/// </summary>
			[ColumnMapping] public string Login;
		}

		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion)
		{
            CheckVersion(clientVersion);
            
            var statement = Build(@"SELECT sys.server_principals.name FROM sys.server_principals WHERE sys.server_principals.type = 'S'");

			using (var command = CreateCommand(statement))
			{
				SqlContext.Pipe.ExecuteAndSend(command);
			}
		}
	    public struct Input { }
	    public enum Variables { }
	}
}
