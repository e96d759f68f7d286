namespace Zalmevik.DirectAudit.Common.Dz
{
    /// <summary>
    /// Asks whether wdad is running and ready for audit state updates.
    /// </summary>
    public class IsWdadRunningRequest : WdadMessage
    {
    }
}
