/*
 * Columns of the AuditRole table, keyed on Id (ordinal 0). ParentAuditRoleId is a plain Int with
 * no related-column argument, unlike the RoleId columns that point back at AuditRole.Id.
 */
using System.Data;

using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
	[Table("AuditRole")]
	[PrimaryConstraint(new[] { (int)AuditRole.Id })]
	public enum AuditRole
	{
		[Column(SqlDbType.Int, false, true)]
		Id,

		[Column(SqlDbType.NVarChar, 128)] 
		Name,
		[Column(SqlDbType.NVarChar, 255, true)] 
		Description,
		[Column(SqlDbType.NVarChar, -1)] 
		Definition,
		[Column(SqlDbType.Int)] 
		AccessRight,
		[Column(SqlDbType.Bit)] 
		IsPredefined,
		[Column(SqlDbType.Int)] 
		ParentAuditRoleId,
		[Column(SqlDbType.Bit, false, "0", false)] 
		IsHidden,
    }
}
