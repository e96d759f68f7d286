/*
 * Makes sure each given Windows account has a server login, a database user and membership in the
 * 'user' role, and returns how many role additions reported rows. The stored procedure
 * deserializes a string array of names after the version and login-management checks and passes it
 * to Process(string[]). InstallationPermissionSet calls Process(AceEntry[]) instead. That overload
 * first finds existing logins or users whose name matches a trustee but whose SID differs, traces
 * their names, and then passes the usernames to the string overload. Each statement sits in TRY
 * with an empty CATCH, so one failing account does not stop the rest.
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
	public class UserAccountsAdd : GatewayStoredProcedure<UserAccountsAdd, UserAccountsAdd.Input, UserAccountsAdd.Output, UserAccountsAdd.Variables>
	{
		[StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, byte[] userBuffer, out int count)
		{
			CheckVersion(clientVersion);

			if ( ! CanManageSQLLogin )
			{
				RaiseUnauthorizedException("You have no permission to execute UserAccountsAdd stored procedure.");
			}

			count = 0;

			var users = (string[])DeserializeBuffer(userBuffer, null);

			count = Process(users);
		}

		internal static int Process(AceEntry[] aces)
		{
			// With an empty array the SID check is skipped, since the FROM clause would have no
			// SELECT. Process(string[]) still runs and returns 0.
			if ( aces.Length > 0 ) {
				var sb = new System.Text.StringBuilder();
				sb.Append("SET @mismatchSidUsers = N''");
				sb.AppendLine("BEGIN TRY");
				sb.AppendLine("SELECT @mismatchSidUsers = @mismatchSidUsers + N', '+ A.UserName");
				var selectStatements = new List<string>();
				foreach (AceEntry ace in aces)
				{
					// Doubling single quotes keeps a name such as O'Neil intact inside the '...'
					// literals.
					var username = ace.TrusteeUsername.Replace("'", "''");
					// BitConverter gives hyphenated hex such as 01-02-0A; removing the hyphens and
					// adding 0x turns it into the binary literal 0x01020A, which is compared with
					// sid.
					var sidBinary = "0x" + BitConverter.ToString(ace.TrusteeSid).Replace("-", String.Empty);
					var selectSql = String.Format(
						@"SELECT '{0}' AS UserName FROM sys.server_principals WHERE name ='{0}' AND sid <> {1} UNION "
						+ @"SELECT '{0}' AS UserName FROM sys.database_principals WHERE name ='{0}' AND sid <> {1}",
						username, sidBinary);
					selectStatements.Add(selectSql);
				}
				sb.AppendFormat("FROM ({0}) A", String.Join("\r\nUNION\r\n", selectStatements.ToArray())).AppendLine();
				sb.AppendLine("END TRY");
				// Errors in the check are swallowed, so a failing check does not stop the account
				// creation that follows.
				sb.AppendLine("BEGIN CATCH END CATCH");
				// Each name was appended with a leading ", ", giving ", x, y"; RIGHT drops the
				// first two characters to leave "x, y", and no match leaves an empty string.
				sb.Append("SET @mismatchSidUsers = CASE WHEN LEN(@mismatchSidUsers) > 0 THEN RIGHT(@mismatchSidUsers, LEN(@mismatchSidUsers) - 2) ELSE '' END");

				var checkMismatchSidUser = sb.ToString();
				using ( SqlCommand command = CreateCommand(checkMismatchSidUser) ) {
					// The batch never declares @mismatchSidUsers, so this output parameter
					// supplies it and carries the final value back.
					command.Parameters.Add(new SqlParameter("@mismatchSidUsers", SqlDbType.NVarChar, int.MaxValue) {
						Direction = ParameterDirection.Output
					});
					SqlContext.Pipe.ExecuteAndSend(command);

					var mismatchSidUsers = (string)command.Parameters["@mismatchSidUsers"].Value;
					// A mismatch is only traced; the accounts are still processed below.
					if ( !String.IsNullOrEmpty(mismatchSidUsers) ) {
						SqlTrace.Trace(command.Connection, "One or more SQL login or user has been found with SID mismatched with " +
							"that from the Active Directory.  The DirectAudit permission assigned to the user would not be effective.  " +
							"The involved user list: {0}", mismatchSidUsers);
					}
				}
			}

			var usernames = new List<string>();
			Array.ForEach(aces, delegate(AceEntry ace) { usernames.Add(ace.TrusteeUsername); } );
			// Only the usernames go on; the SIDs serve the check above alone.
			return Process(usernames.ToArray());
		}

		internal static int Process(string[] users)
		{
			int count = 0;

			//we create a SQL login for every user, ignore any error if
			//the user exists.  This is safe, if the user exists
			//we know it must be a Windows account since we
			//will never create a SQL login using a created username and password

			var sb = new System.Text.StringBuilder();

			// Count starts at 0 and grows by the @@ROWCOUNT after each sp_addrolemember.
			sb.AppendLine(ToSql("SET", Variables.Count, "=0"));

			foreach ( string username in users )
			{
				// Two escapes are needed. Quotes are doubled for the name inside string literals,
				// and ] is doubled for the name inside [...] identifiers, so a]b becomes [a]]b].
				var escaped = username.Replace("'", "''");
				var quoted = username.Replace("]", "]]");
				// Each step has its own TRY with an empty CATCH, so an existing account or a
				// failed create moves on to the next step. If sp_addrolemember fails, the SET
				// after it is skipped, and that user adds nothing to Count.
				sb.AppendLine(ToSql(
					@"BEGIN TRY",
					@"IF NOT EXISTS(SELECT name from sys.server_principals WHERE name ='" + escaped + @"')",
					@"CREATE LOGIN [" + quoted + @"] FROM WINDOWS",
					@"END TRY",
					@"BEGIN CATCH END CATCH",

					@"BEGIN TRY",
					@"IF NOT EXISTS(SELECT name from sys.database_principals WHERE name ='" + escaped + @"')",
					@"CREATE user [" + quoted + @"]",
					@"END TRY",
					@"BEGIN CATCH END CATCH",
					
					@"BEGIN TRY",
					@"EXEC sp_addrolemember 'user', [" + quoted + @"]",
					@"SET", Variables.Count, @"=", Variables.Count, @"+@@ROWCOUNT",
					@"END TRY",
					@"BEGIN CATCH END CATCH"));
			}

			using ( SqlCommand command = CreateCommand(sb.ToString()) ) {
				// The default Input leaves UserBuffer null; Count is read back through
				// SqlHelper.GetValue after the batch.
				command.Parameters.AddRange(Parameters(new Input()));
				SqlContext.Pipe.ExecuteAndSend(command);

				SqlHelper.GetValue(command, Variables.Count, ref count);
			}

			return count;
		}

		public struct Input
		{
			[InputMapping(0)]
			public byte[] UserBuffer;
			public Input(byte[] userBuffer)
			{
				UserBuffer = userBuffer;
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
			UserBuffer,
			[Variable(Direction.Output)]
			Count
		}
	}
}
