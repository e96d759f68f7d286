/*
 * Int-backed session states; Unknown is -1, so InProgress takes 0 and Completed 3.
 */
namespace Zalmevik.DirectAudit.AuditDatabase
{
    public enum SessionState : int
    {
        Unknown = -1,
        InProgress,
        Terminated,
        Disconnected,
        Completed,
    }
}
