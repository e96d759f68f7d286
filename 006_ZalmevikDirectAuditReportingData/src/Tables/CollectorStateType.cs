/*
 * Lookup table of collector states, with a tinyint Id as key and a Name of up to 50 characters;
 * Collector.State points here.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("CollectorStateType")]
    [PrimaryConstraint((int)Id)]
    public enum CollectorStateType
    {
        [Column(SqlDbType.TinyInt)]
        Id,

        [Column(SqlDbType.NVarChar, 50)]
        Name,
    }
}
