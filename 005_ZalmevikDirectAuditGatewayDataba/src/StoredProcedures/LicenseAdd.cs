/*
 * Inserts one license key into the License table and, when a row was added, records an
 * installation update. It checks the client version and the caller's license management right,
 * then builds an INSERT whose SET captures @@ROWCOUNT into Count. The parameters are passed
 * through SqlHelper.DefineReferenceTableColumn with the LicenseKey variable and column before they
 * are bound. Count is read back into the out parameter and decides whether
 * SetInstallationLastUpdate runs.
 */
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using SqlParameter = System.Data.SqlClient.SqlParameter;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class LicenseAdd : GatewayStoredProcedure<LicenseAdd, LicenseAdd.Input, LicenseAdd.Output, LicenseAdd.Variables>
	{
		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, string licenseKey, out int count)
		{
			CheckVersion(clientVersion);

			if (!CanManageLicense)
			{
				RaiseUnauthorizedException("You have no permission to execute LicenseAdd stored procedure.");
			}

			var sql =
				Build(
					@"INSERT INTO", typeof(License),
					@"(",
						License.LicenseKey,
					@")",
					@"VALUES",
					@"(",
						Variables.LicenseKey,
					@")",
					@"SET", Variables.Count, @"=@@ROWCOUNT"
				);

			using (SqlCommand command = CreateCommand(sql))
			{
				command.Parameters.AddRange(
					SqlHelper.DefineReferenceTableColumn(
						Parameters(new Input(licenseKey)),
						Variables.LicenseKey, 
						License.LicenseKey
					)
				);

				SqlContext.Pipe.ExecuteAndSend(command);

				count = 0;
				SqlHelper.GetValue(command, Variables.Count, ref count);
			}

			// Only an insert that reports a row (Count 1) marks the installation as updated; Count
			// 0 leaves it as it was.
			if (count > 0)
			{
				SetInstallationLastUpdate();
			}
		}

		/// <summary>
		/// InputMapping 0 and OutputMapping 1 follow the positions of licenseKey and count after
		/// clientVersion.
		/// </summary>
		public struct Input
		{
			[InputMapping(0)]
			public string LicenseKey;
			public Input(string licenseKey)
			{
				LicenseKey = licenseKey;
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
			LicenseKey,

			[Variable(Direction.Output)]
			Count
		}
	}
}
