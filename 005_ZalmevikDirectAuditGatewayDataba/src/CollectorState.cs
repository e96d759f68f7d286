/*
 * Byte-backed collector states numbered implicitly from Unknown (0); Running is 9, and the three
 * states declared after it take 10 to 12.
 */
using System.Data.Sql;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum CollectorState : byte
	{
		Unknown,
		Stopped,
		Initializing,
		DeterminingInstallation,
		InstallationNotConfigured,
		DeterminingAuditStore,
		CollectorNotInAuditStoreScope,
		AuditStoreNotConnected,
		AddressInUse,
		Running,
		AuditStoreDiskSpaceLow,
		AuditStoreNotCompatible,
		AuditStoreFull,
	}
}
