namespace Zalmevik.DirectAudit.Wash.WashContract
{
    /// <summary>
    /// This reply carries no payload of its own beyond the message itself.
    /// </summary>
    public class DesktopSwitchWashReply : WashSessionMessage
    {
    }
}
