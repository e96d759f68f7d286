/*
 * Counts sessions by running a COUNT query into an output parameter and reading it back into the
 * out argument.
 */
using System;
using System.Data;
using System.Security.Principal;

using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class RecordCountGet :
		AuditDatabaseStoredProcedure
		<RecordCountGet, RecordCountGet.Input, RecordCountGet.Output, RecordCountGet.Variables>
	{
		public struct Input { }
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
		public static void StoredProcedure(String clientVersion, out Int32 count)
		{
			CheckVersion(clientVersion);

			// WITH(NOLOCK) reads without taking shared locks, so the count does not wait on
			// concurrent writers but may include rows from uncommitted transactions; COUNT on a
			// column skips NULLs in it.
			String procedure = "SELECT  @Count  =  COUNT(  [Session].[SessionId]  )  FROM  [Session] WITH(NOLOCK) ";

			using (var command = CreateCommand(procedure))
			{
				command.Parameters.AddRange(
					new[]
					{
						OutputParameter("@Count", SqlDbType.Int)
					});

				SqlContext.Pipe.ExecuteAndSend(command);
				// Assigned first because a ref argument must be definitely assigned.
				count = 0;
				SqlHelper.GetValue(command, Variables.Count, ref count);
			}
		}

		#endregion

		#region Output

		public struct Output
		{
			[OutputMapping(0, SqlDbType.Int)]
			public Int32 Count;
		}

		#endregion

		#region Variables

		public enum Variables
		{
			[Variable(Direction.Output)]
			Count
		}

		#endregion
	}
}
