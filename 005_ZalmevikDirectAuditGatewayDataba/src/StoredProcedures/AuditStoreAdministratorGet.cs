/*
 * Looks up the administrator trustee SID recorded for one Audit Store and reports how many rows
 * matched. The query assigns the SID to an output variable and captures @@ROWCOUNT, and after
 * execution the method copies Count, then TrusteeSid, from the command's parameters.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	public class AuditStoreAdministratorGet : GatewayStoredProcedure<AuditStoreAdministratorGet, AuditStoreAdministratorGet.Input, AuditStoreAdministratorGet.Output, AuditStoreAdministratorGet.Variables>
	{
		#region Exposed by SqlProcedure

		[Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(String	clientVersion, Int32	auditStoreId, out Int32 count, out Byte[] trusteeSid)
		{
			CheckVersion(clientVersion);

			// These defaults stand when no row matches: count stays 0 and trusteeSid stays null.
			count		= 0;
			trusteeSid	= null;

			// Build query.
			// SELECT @TrusteeSid = dbo.[AuditStoreAdministrator].[TrusteeSid] FROM [AuditStoreAdministrator] WHERE [AuditStoreId] = @AuditStoreId SET @Count = @@ROWCOUNT
			String sqlText = Build(
				"SELECT", Variables.TrusteeSid, "=", Tables.AuditStoreAdministrator.TrusteeSid,
				"FROM", typeof(Tables.AuditStoreAdministrator),
				"WHERE", Tables.AuditStoreAdministrator.AuditStoreId, "=", Variables.AuditStoreId,
				"SET", Variables.Count, "=@@ROWCOUNT");

			// Execute query.
			using (SqlCommand command = CreateCommand(sqlText))
			{
				// Add parameters to the command's collection of parameters.
				command.Parameters.AddRange(Parameters(new Input(auditStoreId)));

				// Execute query.
				SqlContext.Pipe.ExecuteAndSend(command);

				// Output values can only be read after ExecuteAndSend has run the command.
				Common.SqlClr.SqlHelper.GetValue<Int32>(command, Variables.Count, ref count);
				// TrusteeSid is read only when a row matched; with several matching rows, SELECT
				// assignment keeps one row's SID while count reports them all.
				if (count > 0)
				{
					Common.SqlClr.SqlHelper.GetValue<Byte[]>(command, Variables.TrusteeSid, ref trusteeSid);
				}
			}//using (SqlCommand command = CreateCommand(sqlText))
		}

		#endregion

		public struct Input
		{
			[InputMapping(0)]
			public int AuditStoreId;

			public Input(int auditStoreId)
			{
				AuditStoreId = auditStoreId;
			}
		}

		public struct Output
		{
			[OutputMapping(1, SqlDbType.Int)]
			public int Count;
			[OutputMapping(2, SqlDbType.VarBinary, 85)]
			public byte[] TrusteeSid;
		}

		/// <summary>
		/// Each value pairs with the same index in InputMapping or OutputMapping, e.g. Count = 1
		/// with OutputMapping(1).
		/// </summary>
		public enum Variables
		{
			[Variable(Direction.Input)]
			AuditStoreId = 0,
			[Variable(Direction.Output)]
			Count = 1,
			[Variable(Direction.Output)]
			TrusteeSid = 2,
		}
	}
}
