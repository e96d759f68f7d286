/*
 * Single-bit audit store rights combined with bitwise OR; ManageTrace jumps to 0x0800, leaving
 * 0x0080 through 0x0400 unnamed.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	[Flags]
	public enum AuditStoreRight
	{
		ChangePermission	= 0x0001,
		ModifyName			= 0x0002,
		ManageSite			= 0x0004,
		ManageSQLLogin		= 0x0008,
		ManageCollector		= 0x0010,
		ManageAuditedMachine= 0x0020,
		ManageDatabase		= 0x0040,
		ManageTrace         = 0x0800,
	}
}
