/*
 * Describes the Collector table, keyed by the 85-byte CollectorSid that Agent rows refer to.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("Collector")]
    [PrimaryConstraint((int)CollectorSid)]
    public enum Collector
    {
        [Column(SqlDbType.VarBinary, 85)]
        CollectorSid,

        [Column(SqlDbType.NVarChar, 255)]
        CollectorName,

        [Column(SqlDbType.NVarChar, 30)]
        IPAddress,

        [Column(SqlDbType.Int)]
        PortNumber,

        [Column(SqlDbType.Int)]
        UpdateInterval,

        [Column(SqlDbType.DateTime)]
        StartupTime,

        [Column(SqlDbType.DateTime)]
        LastUpdateTime,

        /// <summary>
        /// State points at CollectorStateType.Id, and AuditStoreDatabaseId points at
        /// AuditStoreDatabase.Id.
        /// </summary>
        [Column(SqlDbType.TinyInt, false, false, typeof(CollectorStateType), (int)CollectorStateType.Id)]
        State,

        [Column(SqlDbType.NVarChar, 255)]
        StateDescription,

        [Column(SqlDbType.Int, false, false, typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Id)]
        AuditStoreDatabaseId,

        /// <summary>
        /// RowVersion is a SQL Server timestamp, which the server changes on each update of the
        /// row.
        /// </summary>
        [Column(SqlDbType.Timestamp)]
        RowVersion,
    }
}
