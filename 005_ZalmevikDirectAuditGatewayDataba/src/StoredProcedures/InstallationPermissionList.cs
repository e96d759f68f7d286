/*
 * Returns every row of the InstallationPermission table as a result set, after only a client
 * version check; it tests no permission. InstallationPermissionSet calls Execute on this class and
 * reads TrusteeSid from each Output row. Input and Variables are empty because the query takes no
 * parameters.
 */
using SqlParameter = System.Data.SqlClient.SqlParameter;
using System;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public partial class InstallationPermissionList : GatewayStoredProcedure<InstallationPermissionList, InstallationPermissionList.Input, InstallationPermissionList.Output, InstallationPermissionList.Variables>
	{
		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion)
		{
			CheckVersion(clientVersion);

			String sql =
				Build(
					@"SELECT",
					AllColumns,
					@"FROM", typeof(InstallationPermission)
				);

			using (SqlCommand command = CreateCommand(sql))
			{
				SqlContext.Pipe.ExecuteAndSend(command);
			}
		}

		/// <summary>
		/// Positions 0 to 2 map the result columns onto these fields for callers that read rows
		/// into this struct, as InstallationPermissionSet does.
		/// </summary>
		public struct Output
		{
			[ColumnMapping(typeof(InstallationPermission), 0)]
			public byte[] TrusteeSid;

			[ColumnMapping(typeof(InstallationPermission), 1)]
			public int TrusteeType;

			[ColumnMapping(typeof(InstallationPermission), 2)]
			public int AccessRight;
		}
	    /// <summary>
	    /// Empty, since the query binds nothing, but still required as type arguments of the base
	    /// class.
	    /// </summary>
	    public struct Input { }
	    public enum Variables { }
	}
}
