/*
 * Describes the AuditStore table: it is keyed by Id, Name is also unique and holds up to 64
 * characters, and each store points at one AuditServerDatabase row through AuditServerDatabaseId.
 */
using System;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("AuditStore")]
    [PrimaryConstraintAttribute((int)Id)]
    [UniqueConstraintAttribute((int)Name)]
    public enum AuditStore
    {
        [Column(SqlDbType.Int, false, true)]
        Id,

        [Column(SqlDbType.UniqueIdentifier)]
        Guid,

        [Column(SqlDbType.NVarChar, 64)]
        Name,

        [Column(SqlDbType.Bit)]
        TrustedAgentEnabled,

        [Column(SqlDbType.Bit)]
        TrustedCollectorEnabled,

        [Column(SqlDbType.Int, false, false, typeof(AuditServerDatabase), (int)AuditServerDatabase.Id)]
        AuditServerDatabaseId,

        /// <summary>
        /// Timestamp is SQL Server's rowversion type, which the server changes on every update of
        /// the row.
        /// </summary>
        [Column(SqlDbType.Timestamp)]
        RowVersion,
    }
}
