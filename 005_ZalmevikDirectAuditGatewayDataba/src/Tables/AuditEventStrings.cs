/*
 * Columns of the AuditEventStrings view; the attribute on Id names BaseAuditTrailEvent.Id as its
 * related column.
 */
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[View("AuditEventStrings")]
	public enum AuditEventStrings
	{
		[Column(SqlDbType.BigInt, false, false, typeof(BaseAuditTrailEvent), (int)BaseAuditTrailEvent.Id)] 
		Id,
		[Column(SqlDbType.Int)]
		LocaleID,
		[Column(SqlDbType.NVarChar, 2048)] 
		FormatString,
		[Column(SqlDbType.NVarChar, 511, true)] 
		ShortDescription
	}
}
