/*
 * Replaces the whole InstallationPermission table with the entries in a serialized AceEntry array
 * and returns how many rows were inserted. After the version and permission checks, it
 * deserializes the buffer and reads the current trustee SIDs through
 * InstallationPermissionList.Execute. From these it derives which trustees are dropped, before
 * anything changes. It then gives each trustee a login and database user through
 * UserAccountsAdd.Process. Next it runs one batch that deletes all rows and inserts each entry
 * inside a transaction. Last, it calls Permission.RemoveUserAccounts for the dropped trustees. The
 * old SIDs must be read before the DELETE, because afterwards the table holds only the new
 * entries.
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
	public class InstallationPermissionSet : GatewayStoredProcedure<InstallationPermissionSet, InstallationPermissionSet.Input, InstallationPermissionSet.Output, InstallationPermissionSet.Variables>
	{
		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, byte[] aceBuffer, out int count)
		{
			CheckVersion(clientVersion);

			if ( ! CanChangeInstallationPermission )
			{
				RaiseUnauthorizedException("You have no permission to execute InstallationPermissionSet stored procedure.");
			}

			count = 0;

			// The result is cast to AceEntry[], so a buffer holding any other type throws at this
			// cast.
			var aces = (AceEntry[])DeserializeBuffer(aceBuffer, new string[] { "Zalmevik.DirectAudit.GatewayDatabase.AceEntry" });

            //Get the existing permission list.
            var existingTrusteeSids = new List<byte[]>();
            
            //Find the removed permissions and then remove the users that no longer has any permission
            Permission.GetExistingTrusteeSids(
                InstallationPermissionList.Execute("context connection=true", default(InstallationPermissionList.Input)), 
                output => existingTrusteeSids.Add(output.TrusteeSid));

            // Derived before the batch runs, because once the batch commits the old SIDs can no
            // longer be read from the table.
            var removedTrusteeSids = Permission.GetRemovedTrusteeSids(aces, existingTrusteeSids);

		    // This runs before BEGIN TRANSACTION in a separate command, so accounts it creates are
		    // not undone by the ROLLBACK below.
		    UserAccountsAdd.Process(aces);

			var sb = new System.Text.StringBuilder();
			// Count starts at 0 and each INSERT adds its @@ROWCOUNT, so three entries give 3.
			sb.AppendLine(ToSql("SET", Variables.Count, "= 0"));
			sb.AppendLine("BEGIN TRANSACTION");
			sb.AppendLine("BEGIN TRY");

			// Removing every row first makes the table end up holding exactly the entries in aces;
			// an empty array leaves it empty.
			sb.AppendLine(ToSql("DELETE FROM",typeof(InstallationPermission)));

			foreach (AceEntry entry in aces)
			{
				// Values are written into the SQL text through List rather than bound as
				// parameters, so the batch grows by one INSERT per entry.
				sb.AppendLine(
					ToSql(
						@"INSERT INTO", typeof(InstallationPermission),
						@"(", List(
							InstallationPermission.TrusteeSid,
							InstallationPermission.TrusteeType,
							InstallationPermission.AccessRight
						), @") VALUES (",
						List(
							entry.TrusteeSid,
							entry.TrusteeType.ToString(),
							entry.AccessRight.ToString()
						), @")",
						@"SET", Variables.Count, "=", Variables.Count, @"+@@ROWCOUNT"
					)
				);
			}

			sb.AppendLine("COMMIT TRANSACTION");
			sb.AppendLine("END TRY");

			// On any error the transaction is rolled back, Count is reset to 0, and the error is
			// raised again through RethrowError, so no partial set of rows remains.
			sb.AppendLine("BEGIN CATCH");
			sb.AppendLine("ROLLBACK TRANSACTION");

			sb.AppendLine(ToSql("SET", Variables.Count, "= 0"));

			sb.AppendLine("EXEC RethrowError");
			sb.AppendLine("END CATCH");

			string sql = sb.ToString();

			using (SqlCommand command = CreateCommand(sql))
			{
				command.Parameters.AddRange(Parameters(new Input(aceBuffer)));
				SqlContext.Pipe.ExecuteAndSend(command);

				SqlHelper.GetValue(command, Variables.Count, ref count);
			}

            // Called last, once the new permissions are in place, for the trustees missing from
            // the new set.
            Permission.RemoveUserAccounts(removedTrusteeSids);
		}

		public struct Input
		{
			[InputMapping(0)]
			public byte[] AceBuffer;

			public Input(byte[] aceBuffer)
			{
				AceBuffer = aceBuffer;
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
			AceBuffer,

			[Variable(Direction.Output)]
			Count
		}
	}
}
