/*
 * Scope names for each audit store; the key combines AuditStoreId and Name, so one store cannot
 * list the same name twice.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("AuditStoreScope")]
    [PrimaryConstraint((int)AuditStoreId, (int)Name)]
    public enum AuditStoreScope
    {
        [Column(SqlDbType.Int, false, false, typeof(AuditStore), (int)AuditStore.Id)]
        AuditStoreId,

        [Column(SqlDbType.NVarChar, 255)]
        Name,
    }
}
