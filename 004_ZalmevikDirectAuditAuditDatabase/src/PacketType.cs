/*
 * Int-backed packet kinds numbered 0 to 4, with Unknown as 0.
 */
namespace Zalmevik.DirectAudit.AuditDatabase
{
    public enum PacketType : int
    {
        Unknown,
        ResizeWindow,
        StandardIn,
        StandardOut,
        StandardError
    }
}
