/*
 * Lists scope names for each audit server database; the key is the pair of AuditServerDatabaseId
 * and Name, so the same name can appear under different databases.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("AuditServerScope")]
    [PrimaryConstraint((int)AuditServerDatabaseId, (int)Name)]
    public enum AuditServerScope
    {
        [Column(SqlDbType.Int, false, false, typeof(AuditServerDatabase), (int)AuditServerDatabase.Id)]
        AuditServerDatabaseId,

        [Column(SqlDbType.NVarChar, 255)]
        Name,
    }
}
