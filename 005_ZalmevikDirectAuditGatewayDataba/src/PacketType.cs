/*
 * Packet kinds numbered 0 to 4; Unknown, at 0, is the default value.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase
{
    public enum PacketType
    {
        Unknown,
        ResizeWindow,
        StandardIn,
        StandardOut,
        StandardError,
    }
}
