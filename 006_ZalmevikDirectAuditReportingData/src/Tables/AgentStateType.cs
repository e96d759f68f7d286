/*
 * Two-column lookup table keyed by a tinyint Id, with a Name of up to 50 characters.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("AgentStateType")]
    [PrimaryConstraint((int)Id)]
    public enum AgentStateType
    {
        [Column(SqlDbType.TinyInt)]
        Id,

        [Column(SqlDbType.NVarChar, 50)]
        Name,
    }
}
