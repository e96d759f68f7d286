/*
 * Single-bit audit role rights that combine by OR; all three together give 7.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	[Flags]
	public enum AuditRoleRight
	{
		ChangePermission	= 0x0001,
		ChangeMembership	= 0x0002,
		ChangeDefinition	= 0x0004,
	}
}
