/*
 * Byte-backed agent platform codes: Unknown 0, Windows 1, Unix 2.
 */
namespace Zalmevik.DirectAudit.AuditDatabase
{
    public enum AgentType : byte
    {
        Unknown,
        Windows,
        Unix
    }
}
