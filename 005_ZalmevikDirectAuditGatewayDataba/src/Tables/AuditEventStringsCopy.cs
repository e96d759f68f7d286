/*
 * A table twin of the AuditEventStrings view with the same four columns, except that Id relates to
 * BaseAuditTrailEventCopy.Id and forms the primary constraint on its own, without LocaleID.
 */
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[Table("AuditEventStringsCopy")]
	[PrimaryConstraint(new[] { (int)AuditEventStringsCopy.Id })]
	public enum AuditEventStringsCopy
	{
		[Column(SqlDbType.BigInt, false, false, typeof(BaseAuditTrailEventCopy), (int)BaseAuditTrailEventCopy.Id)]
		Id,
		[Column(SqlDbType.Int)]
		LocaleID,
		[Column(SqlDbType.NVarChar, 2048)] 
		FormatString,
		[Column(SqlDbType.NVarChar, 511, true)] 
		ShortDescription
	}
}
