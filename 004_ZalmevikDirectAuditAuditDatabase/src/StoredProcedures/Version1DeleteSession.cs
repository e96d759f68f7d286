/*
 * Deletes one session row by Id inside an explicit transaction and returns how many rows were
 * removed; the T-SQL is assembled line by line, executed through the SQL pipe, and @Count is read
 * back afterwards.
 */
using System;
using System.Data;
using System.Security.Principal;
using System.Text;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class Version1DeleteSession :
		AuditDatabaseStoredProcedure
		<Version1DeleteSession, Version1DeleteSession.Input, Version1DeleteSession.Output, Version1DeleteSession.Variables>
	{
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
		public static void StoredProcedure(String clientVersion, Guid sessionId, out Int32 count)
		{
			CheckVersion(clientVersion);
			count = 0;

			StringBuilder proc = new StringBuilder();
			proc.AppendLine(ToSql("SET", Variables.Count, "= 0"));
			proc.AppendLine("BEGIN TRANSACTION");
			proc.AppendLine("BEGIN TRY");
			proc.AppendLine(ToSql("DELETE FROM", typeof(USession), "WHERE", USession.Id, "=", Variables.SessionId));
			// @@ROWCOUNT must be captured here, before COMMIT, which resets it to 0; an existing
			// Id gives 1 and an unknown one gives 0.
			proc.AppendLine(ToSql("SET", Variables.Count, "= @@ROWCOUNT"));
			proc.AppendLine("COMMIT TRANSACTION");
			proc.AppendLine("END TRY");
			proc.AppendLine("BEGIN CATCH");
			// Rolling back first means no transaction is left open when the error is re-raised,
			// and resetting @Count makes a failed call report 0 deleted rows.
			proc.AppendLine("ROLLBACK TRANSACTION");
			proc.AppendLine(ToSql("SET", Variables.Count, "= 0"));
			proc.AppendLine("EXEC RethrowError");
			proc.AppendLine("END CATCH");


			String procedure = proc.ToString();
			using (var command = CreateCommand(procedure))
			{
				command.Parameters.AddRange(Parameters(new Input(sessionId)));
				SqlContext.Pipe.ExecuteAndSend(command);
				SqlHelper.GetValue(command, Variables.Count, ref count);
			}
		}

		#endregion

		#region Input

		public struct Input
		{
			public Input(Guid sessionId)
			{
				SessionId = sessionId;
			}

			[InputMapping(0)]
			public Guid SessionId;
		}

		#endregion

		#region Output

		public struct Output
		{
			/// <summary>
			/// Index 1 matches Count's ordinal in Variables, after SessionId at 0.
			/// </summary>
			[OutputMapping(1, SqlDbType.Int)]
			public Int32 Count;
		}

		#endregion

		#region Variables

		public enum Variables
		{
			[Variable(Direction.Input)]
			SessionId,

			[Variable(Direction.Output)]
			Count
		}

		#endregion
	}
}
