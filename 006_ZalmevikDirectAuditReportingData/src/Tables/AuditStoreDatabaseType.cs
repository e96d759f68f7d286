/*
 * Lookup table keyed by a tinyint Id with a 50-character Name; AuditStoreDatabase.Type points at
 * its Id.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("AuditStoreDatabaseType")]
    [PrimaryConstraint((int)Id)]
    public enum AuditStoreDatabaseType
    {
        [Column(SqlDbType.TinyInt)]
        Id,

        [Column(SqlDbType.NVarChar, 50)]
        Name,
    }
}
