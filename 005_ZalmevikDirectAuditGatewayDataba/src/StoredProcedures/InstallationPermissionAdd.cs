/*
 * Adds one row to the InstallationPermission table for a trustee SID, trustee type and access
 * right, and returns how many rows were inserted. The procedure checks the client version and the
 * caller's right to change installation permissions before it builds any SQL. It then builds an
 * INSERT from the Variables parameters, followed by a SET that copies @@ROWCOUNT into Count, and
 * runs it through the SqlContext pipe. Count is read back into the out parameter.
 */
using SqlParameter = System.Data.SqlClient.SqlParameter;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class InstallationPermissionAdd : GatewayStoredProcedure<InstallationPermissionAdd, InstallationPermissionAdd.Input, InstallationPermissionAdd.Output, InstallationPermissionAdd.Variables>
	{
		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, byte[] trusteeSid, int trusteeType, int accessRight, out int count)
		{
			CheckVersion(clientVersion);

			// The permission check comes before the SQL is built or run.
			if ( ! CanChangeInstallationPermission ) {
				RaiseUnauthorizedException("You have no permission to execute InstallationPermissionAdd stored procedure.");
			}

			// The SET must come right after the INSERT, because any statement between them would
			// reset @@ROWCOUNT. A successful insert of one row leaves Count at 1.
			String sql =
				Build(
					@"INSERT INTO", typeof(InstallationPermission),
					@"(", List(
						InstallationPermission.TrusteeSid,
						InstallationPermission.TrusteeType,
						InstallationPermission.AccessRight
					), @") VALUES (",
					List(
						Variables.TrusteeSid,
						Variables.TrusteeType,
						Variables.AccessRight
					), @")",
					@"SET", Variables.Count, @"=@@ROWCOUNT"
				);


			using (SqlCommand command = CreateCommand(sql))
			{
				// InputMapping indexes 0 to 2 and OutputMapping 3 follow the positions of
				// trusteeSid, trusteeType, accessRight and count among the arguments after
				// clientVersion.
				command.Parameters.AddRange(Parameters(new Input(trusteeSid, trusteeType, accessRight)));
				SqlContext.Pipe.ExecuteAndSend(command);

				// count is an out parameter, so it must be assigned before it can be passed by
				// ref.
				count = 0;
				SqlHelper.GetValue(command, Variables.Count, ref count);
			}
		}

		public struct Input
		{
			[InputMapping(0)]
			public byte[] TrusteeSid;

			[InputMapping(1)]
			public int TrusteeType;

			[InputMapping(2)]
			public int AccessRight;

			public Input(byte[] trusteeSid, int trusteeType, int accessRight)
			{
				TrusteeSid = trusteeSid;
				TrusteeType = trusteeType;
				AccessRight = accessRight;
			}
		}

		public struct Output
		{
			[OutputMapping(3, SqlDbType.Int)]
			public int Count;
		}

		/// <summary>
		/// Names the SQL variables the generated statement uses: the three inputs feed the INSERT,
		/// and Count is the output that is read back after execution.
		/// </summary>
		public enum Variables
		{
			[Variable(Direction.Input)]
			TrusteeSid,

			[Variable(Direction.Input)]
			TrusteeType,

			[Variable(Direction.Input)]
			AccessRight,

			[Variable(Direction.Output)]
			Count
		}
	}
}
