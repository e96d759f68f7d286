/*
 * Byte-backed alerting service states, implicitly numbered from Unknown (0) through Running (7).
 */
namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum AlertingServiceState : byte
	{
		Unknown,
		Stopped,
		Initializing,
		DeterminingInstallation,
		InstallationNotConfigured,
		ReportingNotEnabled,
		MachineNotAuthorized,
		Running,
	}
}
