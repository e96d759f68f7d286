/*
 * Byte-backed enums numbering agent states from Unknown (0) to Initialized (10), and agent types
 * Unknown, Windows and Unix (0 to 2).
 */
namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum AgentState : byte
	{
		Unknown,
		Stopped,
		Initializing,
		DeterminingInstallation,
		InstallationNotConfigured,
		DeterminingAuditStore,
		AgentNotInAuditStoreScope,
		CollectorNotConnected,
		SpoolPartitionFull,
		Running,
		Initialized,
	}

	public enum AgentType : byte
	{
		Unknown,
		Windows,
		Unix
	}
}
