/*
 * Links roles to trustees: RoleId relates to AuditRole.Id, and the primary constraint pairs RoleId
 * with TrusteeSid, so the key is the role and trustee pair.
 */
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[Table("AuditRoleAssignment")]
	[PrimaryConstraint(new[] { (int)AuditRoleAssignment.RoleId, (int)AuditRoleAssignment.TrusteeSid })]
	public enum AuditRoleAssignment
	{
		[Column(SqlDbType.Int, false, false, typeof(AuditRole), (int)AuditRole.Id)]
		RoleId,
		[Column(SqlDbType.VarBinary, 85)] 
		TrusteeSid,
		[Column(SqlDbType.Int)] 
		TrusteeType,
    }
}
