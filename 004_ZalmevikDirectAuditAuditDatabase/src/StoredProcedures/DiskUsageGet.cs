/*
 * Reports the total size of the current database's files through an output parameter: the client
 * version is checked, a one-line query fills @Size, and the value is read back into the out
 * argument.
 */
using System;
using System.Data;
using System.Security.Principal;

using Zalmevik.DirectAudit.Common.SqlClr;

using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class DiskUsageGet :
		AuditDatabaseStoredProcedure
		<DiskUsageGet, DiskUsageGet.Input, DiskUsageGet.Output, DiskUsageGet.Variables>
	{
		public struct Input { }
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
		public static void StoredProcedure(String clientVersion, out Int32 size)
		{
			CheckVersion(clientVersion);

			// sys.database_files lists data and log files alike, and size is in 8-KB pages, so two
			// files of 1,000 pages each yield 2000.
			String procedure =
				" SELECT  @Size  =  SUM(sys.database_files.size) FROM sys.database_files ";

			using (var command = CreateCommand(procedure))
			{
				command.Parameters.AddRange(
					new[]
					{
						OutputParameter("@Size", SqlDbType.Int)
					});

				SqlContext.Pipe.ExecuteAndSend(command);
				size = 0;
				SqlHelper.GetValue(command, Variables.Size, ref size);
			}
		}

		#endregion

		#region Output

		public struct Output
		{
			[OutputMapping(0, SqlDbType.Int)]
			public Int32 Size;
		}

		#endregion

		#region Variables

		public enum Variables
		{
			[Variable(Direction.Output)]
			Size
		}

		#endregion
	}
}
