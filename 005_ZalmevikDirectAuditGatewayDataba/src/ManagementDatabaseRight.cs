/*
 * Single-bit management database rights; ManageSQLLogin is 0x0010 here but 0x0008 in
 * AuditStoreRight.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	[Flags]
	public enum ManagementDatabaseRight
	{
		ChangePermission	= 0x0001,
		ModifyName			= 0x0002,
		ManageSite			= 0x0004,
		RemoveDatabase		= 0x0008,
		ManageSQLLogin		= 0x0010,
		ManageTrace         = 0x0800,
	}
}
