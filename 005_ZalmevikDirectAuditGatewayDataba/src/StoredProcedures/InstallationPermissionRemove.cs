/*
 * Deletes every InstallationPermission row whose TrusteeSid equals the given SID and returns the
 * number of rows removed. It checks the client version and the caller's right to change
 * installation permissions first. It then builds a DELETE followed by a SET that captures
 * @@ROWCOUNT into Count, runs it through the SqlContext pipe, and reads Count back.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using SqlParameter = System.Data.SqlClient.SqlParameter;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class InstallationPermissionRemove : GatewayStoredProcedure<InstallationPermissionRemove,InstallationPermissionRemove.Input, InstallationPermissionRemove.Output, InstallationPermissionRemove.Variables>
	{
		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, byte[] trusteeSid, out int count)
		{
			CheckVersion(clientVersion);

			if ( ! CanChangeInstallationPermission ) {
				RaiseUnauthorizedException("You have no permission to execute InstallationPermissionRemove stored procedure.");
			}

			// count is zeroed before the SQL runs, so it is assigned on every path out of the
			// method.
			count = 0;

			// All rows for the SID are deleted, whatever their trustee type or access right; a SID
			// with two rows gives Count 2, and a SID with none gives 0.
			String sql =
				Build(
					@"DELETE FROM",typeof(InstallationPermission),
					@"WHERE", InstallationPermission.TrusteeSid, @"=", Variables.TrusteeSid,
					@"SET", Variables.Count, @"=@@ROWCOUNT"
				);


			using (SqlCommand command = CreateCommand(sql))
			{
				command.Parameters.AddRange(Parameters(new Input(trusteeSid)));
				SqlContext.Pipe.ExecuteAndSend(command);

				SqlHelper.GetValue(command, Variables.Count, ref count);
			}
		}

		/// <summary>
		/// InputMapping 0 and OutputMapping 1 follow the positions of trusteeSid and count after
		/// clientVersion.
		/// </summary>
		public struct Input
		{
			[InputMapping(0)]
			public byte[] TrusteeSid;
			public Input(byte[] trusteeSid)
			{
				TrusteeSid = trusteeSid;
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
			TrusteeSid,

			[Variable(Direction.Output)]
			Count
		}
	}
}
