namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	using System.Data.SqlClient;
	using System.Security.Principal;
	using Microsoft.SqlServer.Server;
	using Zalmevik.DirectAudit.Common.SqlClr;
	using Zalmevik.DirectAudit.GatewayDatabase.Tables;

	/// <summary>
	/// Used in stored prodecure.<br/>
	/// Raise an error with the details of the exception.
	/// </summary>
	public partial class RethrowError : GatewayStoredProcedure<RethrowError, RethrowError.Input, RethrowError.Output, RethrowError.Variables>
	{
		/// <summary>
		/// Validate the current client version.
		/// Used in stored prodecure.<br/>
		/// Raise an error with the details of the exception.
		/// </summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion)
		{
			// Validate the current client version
			CheckVersion(clientVersion);

			// Outside a CATCH block ERROR_NUMBER() is NULL, so the procedure returns without
			// raising anything.
			string sql = Build
			(
				"IF ERROR_NUMBER() IS NULL \r\n    RETURN;", 
				"\r\n\r\nDECLARE",
				List("@ErrorMessage    NVARCHAR(4000)", "@ErrorNumber     INT", "@ErrorSeverity   INT", "@ErrorState      INT", "@ErrorLine       INT", "@ErrorProcedure  NVARCHAR(200)"),
				"\r\n\r\nSELECT",
				List("@ErrorNumber = ERROR_NUMBER()", "@ErrorSeverity = ERROR_SEVERITY()", "@ErrorState = ERROR_STATE()", "@ErrorLine = ERROR_LINE()", "@ErrorProcedure = ISNULL(ERROR_PROCEDURE(), '-')"),
				"\r\n\r\nSELECT @ErrorMessage = N'Error %d, Level %d, State %d, Procedure %s, Line %d, ' + 'Message: '+ ERROR_MESSAGE();", 
				"\r\n\r\nRAISERROR \r\n        (",
				List("@ErrorMessage", "@ErrorSeverity", 1.ToString(), "@ErrorNumber", "@ErrorSeverity", "@ErrorState", "@ErrorProcedure", "@ErrorLine"),
				")"
			);
		
			// The message places the original number, severity, state, procedure and line in front
			// of the original text; a null procedure name is shown as '-'.
			using (SqlCommand command = CreateCommand(sql))
			{
				// Execute the stored procedure.
				SqlContext.Pipe.ExecuteAndSend(command);
			}
		}
	    public struct Input { }
	    public struct Output { }
	    public enum Variables { }
	}
}
