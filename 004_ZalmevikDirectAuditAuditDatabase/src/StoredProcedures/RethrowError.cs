/*
 * Builds and runs a T-SQL batch that re-raises the error currently in scope, folding its number,
 * severity, state, procedure and line into one message; the deletion procedure calls it from its
 * CATCH block.
 */
using System;
using System.Security.Principal;

using Zalmevik.DirectAudit.Common.SqlClr;

using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class RethrowError :
		AuditDatabaseStoredProcedure<RethrowError, RethrowError.Input, RethrowError.Output, RethrowError.Variables>
	{
	    public struct Input { } public struct Output { } public enum Variables { }
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
		public static void StoredProcedure(String clientVersion)
		{
			CheckVersion(clientVersion);

			String procedure = Build(
				@"IF ERROR_NUMBER() IS NULL 
    RETURN;",
				"\r\n\r\nDECLARE",
				List(
					"@ErrorMessage    NVARCHAR(4000)",
					"@ErrorNumber     INT",
					"@ErrorSeverity   INT",
					"@ErrorState      INT",
					"@ErrorLine       INT",
					"@ErrorProcedure  NVARCHAR(200)"),
				"\r\n\r\nSELECT",
				List(
					"@ErrorNumber = ERROR_NUMBER()",
					"@ErrorSeverity = ERROR_SEVERITY()",
					"@ErrorState = ERROR_STATE()",
					"@ErrorLine = ERROR_LINE()",
					"@ErrorProcedure = ISNULL(ERROR_PROCEDURE(), '-')"),
				"\r\n\r\nSELECT @ErrorMessage = N'Error %d, Level %d, State %d, Procedure %s, Line %d, '" +
				" + 'Message: '+ ERROR_MESSAGE();",
				@"

RAISERROR 
        (",
				List(
					"@ErrorMessage",
					"@ErrorSeverity",
					((Byte)1).ToString(),
					"@ErrorNumber",
					"@ErrorSeverity",
					"@ErrorState",
					"@ErrorProcedure",
					"@ErrorLine"),
				")");

			using (var command = CreateCommand(procedure))
			{
				SqlContext.Pipe.ExecuteAndSend(command);
			}
		}

		#endregion
	}
}
