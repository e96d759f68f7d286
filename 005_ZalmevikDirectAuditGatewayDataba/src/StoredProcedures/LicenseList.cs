/*
 * Returns the LicenseKey column of every License row as a result set, after a client version check
 * and with no permission test. The query is a fixed string with no parameters, so Input and
 * Variables are empty, and Output maps that single column.
 */
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public partial class LicenseList : GatewayStoredProcedure<LicenseList, LicenseList.Input, LicenseList.Output, LicenseList.Variables>
	{
		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion)
		{
			CheckVersion(clientVersion);

			// Table and column names are literal text here, so they do not follow the License
			// table type the way Build-generated SQL does.
			string sql =
				" SELECT "
				+ " [License].[LicenseKey] "
				+ " FROM "
				+ " [License] ";

			using (SqlCommand command = CreateCommand(sql))
			{
				SqlContext.Pipe.ExecuteAndSend(command);
			}
		}

		public struct Output 
		{
			[ColumnMapping(typeof(License), 0)]
			public string LicenseKey;
		}
	    public struct Input { }
	    public enum Variables { }
	}
}
