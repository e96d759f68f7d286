/*
 * Describes the Agent table as an enum: each member is a column, its attribute gives the SQL type
 * and size, and the table is keyed by AgentSid.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("Agent")]
    [PrimaryConstraintAttribute((int)AgentSid)]
    public enum Agent
    {
        [Column(SqlDbType.VarBinary, 85)]
        AgentSid,

        /// <summary>
        /// Besides the 85-byte binary type, this column's attribute points at
        /// Collector.CollectorSid.
        /// </summary>
        [Column(SqlDbType.VarBinary, 85, false, false, typeof(Collector), (int)Collector.CollectorSid)]
        CollectorSid,

        [Column(SqlDbType.NVarChar, 255)]
        AuditMachineName,

        [Column(SqlDbType.NVarChar, 30)]
        IPAddress,

        [Column(SqlDbType.Int)]
        UpdateInterval,

        [Column(SqlDbType.DateTime)]
        StartupTime,

        [Column(SqlDbType.DateTime)]
        LastUpdateTime,

        /// <summary>
        /// State and Type likewise point at the Id columns of AgentStateType and AgentType.
        /// </summary>
        [Column(SqlDbType.TinyInt, false, false, typeof(AgentStateType), (int)AgentStateType.Id)]
        State,

        [Column(SqlDbType.NVarChar, 255)]
        StateDescription,

        [Column(SqlDbType.TinyInt, false, false, typeof(AgentType), (int)AgentType.Id)]
        Type,

        [Column(SqlDbType.Timestamp)]
        RowVersion,
    }
}
