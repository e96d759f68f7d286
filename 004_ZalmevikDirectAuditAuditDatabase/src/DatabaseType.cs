/*
 * Int-backed database kinds, with Management as 0 and Audit as 1.
 */
namespace Zalmevik.DirectAudit.AuditDatabase
{
    public enum DatabaseType : int
    {
        Management,
        Audit
    }
}
