/*
 * Fifteen installation rights, each one bit from 0x0001 to 0x4000, combined with bitwise OR; all
 * of them together make 0x7FFF, and ManageQuery | View, for example, is 0x4080.
 */
using System;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	[Flags]
	public enum InstallationRight
	{
		ChangePermission	        = 0x0001,
		ModifyName			        = 0x0002,

		ManageMangementDatabaseList = 0x0004,
		ManageAuditDatabaseList		= 0x0008,
		ManageCollector				= 0x0010,
		ManageAuditedMachine		= 0x0020,
		ManageAuditRole				= 0x0040,
		ManageQuery					= 0x0080,
		ManagePublication			= 0x0100,
		ManageLicense				= 0x0200,
		ManageReporting				= 0x0400,
		ManageAlerts				= 0x0800,
		ManagePopup					= 0x1000,
		ManageAuditOption			= 0x2000,
		View                        = 0x4000,
	}
}
