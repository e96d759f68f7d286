/*
 * Audit store database kinds with explicit values 1 and 2; zero names no member.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase
{
    public enum AuditStoreDatabaseType
    {
        WindowsAndUnix = 1,
        Unix = 2,
    }
}
