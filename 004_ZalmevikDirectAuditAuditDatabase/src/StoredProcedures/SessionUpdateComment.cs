/*
 * Stores a free-text comment for a session as an upsert: one batch updates the session's
 * SessionDetail row if it already has one and inserts a new row otherwise, then reports the
 * affected row count through @Count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;

using Zalmevik.DirectAudit.Common.SqlClr;

using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class SessionUpdateComment :
		AuditDatabaseStoredProcedure
		<SessionUpdateComment, SessionUpdateComment.Input, SessionUpdateComment.Output, SessionUpdateComment.Variables>
	{
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
		public static void StoredProcedure(String clientVersion, Guid sessionId, String comment, out Int32 count)
		{
			CheckVersion(clientVersion);
			count = 0;

			// The UPDATE targets every SessionDetail row with the given SessionId, and @@ROWCOUNT
			// is read right after the branch, so a first comment yields 1 and an update over two
			// matching rows yields 2.
			String procedure =
				" IF EXISTS("
				+ "SELECT  [SessionDetail].[Id]  FROM  [SessionDetail] "
				+ " WHERE  [SessionDetail].[SessionId]  =  @SessionId  )  BEGIN  "
				+ "UPDATE  [SessionDetail]  SET  [SessionDetail].[Comment]  =  @Comment "
				+ " WHERE  [SessionDetail].[SessionId]  =  @SessionId  END  ELSE  BEGIN  "
				+ "INSERT INTO  [SessionDetail] "
				+ " (   [SessionDetail].[SessionId] , "
				+ " [SessionDetail].[Comment]   ) VALUES ("
				+ "   @SessionId , "
				+ " @Comment   )  END; "
				+ " SET  @Count  =@@rowcount ";

			using (var command = CreateCommand(procedure))
			{
				SqlParameterCollection parameters = command.Parameters;
				// The parameter array passes through SqlHelper.DefineReferenceTableColumn with the
				// Comment variable and the SessionDetail.Comment column before it is added to the
				// command.
				parameters.AddRange(
					SqlHelper.DefineReferenceTableColumn(
						new[]
						{
							InputParameter("@SessionId", typeof(Guid), sessionId),
							InputParameter("@Comment", typeof(String), comment),
							OutputParameter("@Count", SqlDbType.Int)
						},
						Variables.Comment, Tables.SessionDetail.Comment));

				SqlContext.Pipe.ExecuteAndSend(command);
				SqlHelper.GetValue(command, Variables.Count, ref count);
			}
		}

		#endregion

		#region Input

		public struct Input
		{
			public Input(Guid sessionId, String comment)
			{
				SessionId = sessionId;
				Comment = comment;
			}

			[InputMapping(0)]
			public Guid SessionId;

			[InputMapping(1)]
			public String Comment;
		}

		#endregion 

		#region Output

		public struct Output
		{
			/// <summary>
			/// Output index 2 follows the two input indexes and matches Count's ordinal in
			/// Variables.
			/// </summary>
			[OutputMapping(2, SqlDbType.Int)]
			public Int32 Count;
		}

		#endregion

		#region Variables

		public enum Variables
		{
			[Variable(Direction.Input)]
			SessionId,

			[Variable(Direction.Input)]
			Comment,

			[Variable(Direction.Output)]
			Count
		}

		#endregion
	}
}
