/*
 * Columns of the AuditStore table. The primary constraint lists Id, and a unique constraint lists
 * Name, an NVarChar of 64. ActiveDatabaseId is an Int, and there are four Bit columns.
 */
using System;
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[Table("AuditStore")]
	[PrimaryConstraint(new[] { (int)AuditStore.Id })]
	[UniqueConstraint(new[] { (int)AuditStore.Name })]
	public enum AuditStore
	{
		[Column(SqlDbType.Int, false, true)]
		Id,
		[Column(SqlDbType.UniqueIdentifier)]
		Guid,
		[Column(SqlDbType.NVarChar, 64)] 
		Name,
		[Column(SqlDbType.Bit)] 
		TrustedAgentEnabled,
		[Column(SqlDbType.Bit)]
		TrustedCollectorEnabled,
		[Column(SqlDbType.Int)]
		ActiveDatabaseId,
		[Column(SqlDbType.Bit)]
		IsReportingEnabled,
        [Column(SqlDbType.Bit)]
        AgentSiteAffinity,
    }
}
