/*
 * Exposes a SQL CLR scalar function that converts a 64-bit tick count to a DateTime; Output stays
 * empty because the value is the function's return rather than an output parameter.
 */
using System;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;


namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class BigIntToDateTimeFunction :
		AuditDatabaseStoredProcedure
		<BigIntToDateTimeFunction, BigIntToDateTimeFunction.Input, BigIntToDateTimeFunction.Output, BigIntToDateTimeFunction.Variables>
	{
		public struct Output { }
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb", AsFunction = true, ReturnType = "DateTime")]
		[SqlFunction(Name = "BigIntToDateTimeFunction")]
		public static DateTime StoredProcedure(Int64 timeTicks)
		{
			// Ticks count 100-nanosecond steps from 0001-01-01, so 10,000,000 gives one second
			// past that midnight; negative or too-large counts throw ArgumentOutOfRangeException.
			DateTime dateTime = new DateTime(timeTicks);
			return dateTime;
		}

		#endregion

		#region Input

		public struct Input
		{
			public Input(Int64 systemTime)
			{
				SystemTime = systemTime;
			}

			[InputMapping(0)]
			public Int64 SystemTime;
		}

		#endregion

		#region Variables

		public enum Variables
		{
			[Variable(Direction.Input)]
			SystemTime,
		}

		#endregion
	}
}
