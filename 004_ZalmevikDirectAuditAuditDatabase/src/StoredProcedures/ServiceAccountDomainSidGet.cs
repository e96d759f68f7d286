/*
 * Returns the domain SID of the SQL Server service account, taken from SqlInstance.Current after
 * the version check, without running any query.
 */
using System;
using System.Data;
using System.Security.Principal;

using Zalmevik.DirectAudit.Common.SqlClr;

using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	public class ServiceAccountDomainSidGet :
		AuditDatabaseStoredProcedure
		<ServiceAccountDomainSidGet, ServiceAccountDomainSidGet.Input, ServiceAccountDomainSidGet.Output, ServiceAccountDomainSidGet.Variables>
	{
		public struct Input { }
		#region Stored Procedure

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
		public static void StoredProcedure(String clientVersion, out Byte[] sid)
		{
			CheckVersion(clientVersion);
			sid = SqlInstance.Current.ServiceAccountDomainSid;
		}

		#endregion

		#region Output

		public struct Output
		{
			/// <summary>
			/// 85 bytes is the width SQL Server uses for varbinary SID columns such as
			/// sys.server_principals.sid.
			/// </summary>
			[OutputMapping(0, SqlDbType.VarBinary, 85)]
			public Byte[] Sid;
		}

		#endregion

		#region Variables

		public enum Variables
		{
			[Variable(Direction.Output)]
			Sid
		}

		#endregion
	}
}
