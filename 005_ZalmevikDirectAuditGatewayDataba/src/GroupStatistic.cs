/*
 * Group statistics numbered by ordinal 0 to 4; the first four carry SQL column types, while
 * TotalAuditStores carries no Column attribute.
 */
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

using Zalmevik.DirectAudit.GatewayDatabase.Query;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum GroupStatistic
	{
		[Column(SqlDbType.Int, true)]
		TotalSessions,
		[Column(SqlDbType.Int, true)]
		TotalUsers,
		[Column(SqlDbType.Int, true)]
		TotalMachines,
		[Column(SqlDbType.BigInt, true)]
		TotalLogonTime,
		
		TotalAuditStores,
	};
}
