/*
 * Reports through the exists output argument whether a Session row with the given SessionId is
 * present. The SQL sets the @Exists output parameter to 1 or 0 on the server. The command runs
 * through SqlContext.Pipe.ExecuteAndSend, and SqlHelper.GetValue then reads that parameter into
 * exists.
 */
using System;
using System.Data;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class WindowsSessionExists : AuditDatabaseStoredProcedure<WindowsSessionExists, WindowsSessionExists.Input, WindowsSessionExists.Output, WindowsSessionExists.Variables>
	{
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector")]
		public static void StoredProcedure(string clientVersion, Guid sessionId, out bool exists)
		{
			CheckVersion(clientVersion);

			// Check whether this SessionId is in the Session table already.
			const string commandText = @" IF EXISTS(" + 
					@"SELECT 1 FROM " +
						" [Session] " +
					@" WHERE " +
						" [Session].[SessionId] " +
						" = " +
						" @SessionId " +
					")" +
				" SET " +
					" @Exists " +
					" = 1 " +
				" ELSE " +
				" SET @Exists = 0 ";
			using (var command = CreateCommand(commandText))
			{
				command.Parameters.AddRange(new[]
				                            	{
				                            		// Note: @Exists is output parameter
				                            		InputParameter("@SessionId", typeof (Guid), sessionId),
				                            		OutputParameter("@Exists", SqlDbType.Bit, 0)
				                            	});
				SqlContext.Pipe.ExecuteAndSend(command);
				// C# requires a ref argument to be definitely assigned and an out argument to be
				// set before return, so exists starts as false before GetValue reads the parameter
				// into it.
				exists = false;
				SqlHelper.GetValue(command, Variables.Exists, ref exists);
			}
		}

		/// <summary>
		/// Define input parameters.
		/// </summary>
		public struct Input
		{
			[InputMapping(0)]
			public Guid SessionId;

			/// <summary>
			/// Define constructor with input parameters.
			/// </summary>
			public Input(Guid sessionId)
			{
				SessionId = sessionId;
			}
		}

		/// <summary>
		/// Return the parameters as output.
		/// </summary>
		public struct Output
		{
			/// <summary>
			/// Index 1 counts from sessionId at 0, after clientVersion, and points at the exists
			/// argument.
			/// </summary>
			[OutputMapping(1, SqlDbType.Bit)]
			public Boolean Exists;
		}

		/// <summary>
		/// Define parameters.
		/// </summary>
		public enum Variables
		{
			[Variable(Direction.Input)]
			SessionId,
			[Variable(Direction.Output)]
			Exists,
		}
	}
}
