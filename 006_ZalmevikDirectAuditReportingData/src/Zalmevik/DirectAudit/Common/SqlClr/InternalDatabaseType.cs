/*
 * Same three kinds and values as DatabaseType, passed to the SqlScript generators.
 */
namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public enum InternalDatabaseType
    {
        Management = 0,
        Audit = 1,
        Reporting = 2,
        
    }
}
