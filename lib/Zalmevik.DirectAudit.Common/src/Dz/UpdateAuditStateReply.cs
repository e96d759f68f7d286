namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// This reply carries no payload of its own beyond the message itself.
    /// </summary>
    public class UpdateAuditStateReply : WdadMessage
    {
    }
}
