/*
 * Byte-backed reporting engine states; Running is 7, and ManagementDatabaseNotConnected, declared
 * after it, is 8.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum ReportingEngineState : byte
	{
		Unknown,
		Stopped,
		Initializing,
		DeterminingInstallation,
		InstallationNotConfigured,
		ReportingNotEnabled,
		EngineNotAuthorized,
		Running,
		ManagementDatabaseNotConnected,
	}
}
