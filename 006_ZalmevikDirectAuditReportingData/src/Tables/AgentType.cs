/*
 * Lookup table of agent types, keyed by a tinyint Id; Agent.Type points at its Id.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("AgentType")]
    [PrimaryConstraint((int)Id)]
    public enum AgentType
    {
        [Column(SqlDbType.TinyInt)]
        Id,

        [Column(SqlDbType.NVarChar, 50)]
        Name,
    }
}
