/*
 * Describes the AuditStoreDatabase table: keyed by Id with a unique Name, it records the server
 * and database of each store database and points at its AuditStore and AuditStoreDatabaseType
 * rows.
 */
using System;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("AuditStoreDatabase")]
    [PrimaryConstraint((int)Id)]
    [UniqueConstraint((int)Name)]
    public enum AuditStoreDatabase
    {
        [Column(SqlDbType.Int, false, true)]
        Id,

        [Column(SqlDbType.UniqueIdentifier)]
        Guid,

        [Column(SqlDbType.Int, false, false, typeof(AuditStore), (int)AuditStore.Id)]
        AuditStoreId,

        [Column(SqlDbType.NVarChar, 128)]
        Name,

        /// <summary>
        /// Server and Database are plain 255-character strings, not links to another table.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        Server,

        [Column(SqlDbType.NVarChar, 255)]
        Database,

        [Column(SqlDbType.TinyInt, false, false, typeof(AuditStoreDatabaseType), (int)AuditStoreDatabaseType.Id)]
        Type,

        [Column(SqlDbType.Timestamp)]
        RowVersion,
    }
}
