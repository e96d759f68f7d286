/*
 * A table copy of the AuditParameter columns, with AuditEventID relating to
 * BaseAuditTrailEventCopy.Id instead of BaseAuditTrailEvent.Id.
 */
using System;
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
    /// <summary>
    /// The primary constraint spans ordinals 0, 1 and 2 (AuditEventID, Parameter, ParameterType),
    /// while the index covers only the first two.
    /// </summary>
    [Table("AuditParameterCopy")]
	[PrimaryConstraint(new[] { (int)AuditParameterCopy.AuditEventID, (int)AuditParameterCopy.Parameter, (int)AuditParameterCopy.ParameterType })]
    [Index(new[] { (int)AuditParameterCopy.AuditEventID, (int)AuditParameterCopy.Parameter })]
    public enum AuditParameterCopy
	{
		[Column(SqlDbType.BigInt, false, false, typeof(BaseAuditTrailEventCopy), (int)BaseAuditTrailEventCopy.Id)]
		AuditEventID,
		[Column(SqlDbType.SmallInt)] 
		Parameter,
		[Column(SqlDbType.SmallInt)]
		ParameterType,
		[Column(SqlDbType.NVarChar, 1024, true)]
		Description,
		[Column(SqlDbType.NVarChar, 511, true)]
		Name
	}
}
