/*
 * Reports how many pages of the current database's data files are not yet reserved by any
 * allocation unit, using the same sequence as the total-size procedure: check the version, run the
 * query, read the value back.
 */
using System;
using System.Data;
using System.Security.Principal;

using Zalmevik.DirectAudit.Common.SqlClr;

using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class DiskUsageGetUnallocated :
		AuditDatabaseStoredProcedure
		<DiskUsageGetUnallocated, DiskUsageGetUnallocated.Input, DiskUsageGetUnallocated.Output, DiskUsageGetUnallocated.Variables>
	{
		public struct Input { }
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
		public static void StoredProcedure(String clientVersion, out Int32 size)
		{
			CheckVersion(clientVersion);

			// Data-file pages come from sysfiles rows whose status lacks bit 64, the log-file
			// flag, and are summed as BIGINT; reserved pages are total_pages over all allocation
			// units. With 1,280 data pages and 1,000 reserved the result is 280, and if reserved
			// ever exceeds the total the CASE clamps it to 0.
			String procedure =
				"SELECT  @Size  =  CASE WHEN dbsize >= reservedpages THEN  (dbsize - reservedpages) ELSE 0 END"
				+ " FROM ("
				+ " SELECT dbsize = sum(convert(BIGINT, CASE WHEN STATUS & 64 = 0 THEN size ELSE 0 END))"
				+ " FROM dbo.sysfiles "
				+ ") as files"
				+ ", ("
				+ " SELECT reservedpages = sum(a.total_pages)"
				+ " FROM sys.partitions p INNER JOIN sys.allocation_units a"
				+ " ON p.partition_id = a.container_id LEFT JOIN"
				+ " sys.internal_tables it"
				+ " ON p.object_id = it.object_id"
				+ " ) as partitions ";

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
