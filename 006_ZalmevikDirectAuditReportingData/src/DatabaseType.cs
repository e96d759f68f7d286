/*
 * Numbers database kinds; DatabaseTypeGet reports Reporting, value 2, for this database.
 */
namespace Zalmevik.DirectAudit.ReportingDatabase
{
    public enum DatabaseType
    {
        Management = 0,
        Audit = 1,
        Reporting = 2
    }
}
