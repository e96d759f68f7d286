/*
 * Uses the same key shape as AuditRoleAssignment (RoleId with TrusteeSid), plus an Int AccessRight
 * column at ordinal 3.
 */
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[Table("AuditRolePermission")]
	[PrimaryConstraint(new[] { (int)AuditRolePermission.RoleId, (int)AuditRolePermission.TrusteeSid })]
	public enum AuditRolePermission
	{
		[Column(SqlDbType.Int, false, false, typeof(AuditRole), (int)AuditRole.Id)]
		RoleId,
		[Column(SqlDbType.VarBinary, 85)] 
		TrusteeSid,
		[Column(SqlDbType.Int)] 
		TrusteeType,
		[Column(SqlDbType.Int)] 
		AccessRight,
    }
}
