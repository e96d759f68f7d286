/*
 * Finds the latest session start time: the generated query takes MAX over Session's start-time
 * column into an output variable, and the C# side turns a missing value into a zero count.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.AuditDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class NewestRecordGet :
		AuditDatabaseStoredProcedure
		<NewestRecordGet, NewestRecordGet.Input, NewestRecordGet.Output, NewestRecordGet.Variables>
	{
		public struct Input { }
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
		public static void StoredProcedure(String clientVersion, out Int32 count, out DateTime startTime)
		{
			CheckVersion(clientVersion);
			// Defaults reported when the table is empty: count 0 and SqlDateTime.MinValue,
			// 1753-01-01, the earliest value SQL datetime can hold.
			count = 0;
			startTime = SqlDateTime.MinValue.Value;

			String procedure = Build(
				"SELECT",
				Variables.StartTime,
				"=",
				"MAX(", Session.StartTime, ")",
				"FROM", typeof(Session));

			using (var command = CreateCommand(procedure))
			{
				command.Parameters.AddRange(Parameters(new Input()));
				SqlContext.Pipe.ExecuteAndSend(command);

				Object startTimeObj = null;
				SqlHelper.GetValue(command, Variables.StartTime, ref startTimeObj);

				// MAX over no rows returns NULL, which does not read back as a DateTime, so count
				// becomes 1 only when a start time was found; the SQL itself never writes Count.
				if (startTimeObj is DateTime)
				{
					count = 1;
					startTime = (DateTime)startTimeObj;
				}
			}
		}

		#endregion

		#region Output

		public struct Output
		{
			[OutputMapping(0, SqlDbType.Int)]
			public Int32 Count;

			[OutputMapping(1, SqlDbType.DateTime)]
			public DateTime StartTime;
		}

		#endregion

		#region Variables

		public enum Variables
		{
			[Variable(Direction.Output)]
			Count,

			[Variable(Direction.Output)]
			StartTime,
		}

		#endregion
	}
}
