using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table AuditTrailProduct.
    /// </summary>
    [Table("AuditTrailProduct")]
    [PrimaryConstraint(0)]
    public enum AuditTrailProduct
    {
        /// <summary>
        /// Unique identifier attributed by dbo.AuditTrailProduct when the row is added. Primary key.
        /// </summary>
        [Column(SqlDbType.SmallInt, false, true)]
        ProductID,

        /// <summary>
        /// Name of the product whose audit events the process audits.
        /// </summary>
        [Column(SqlDbType.NVarChar, 511)]
        Name,

        /// <summary>
        /// Name of the vendor of the product whose audit events the process audits.
        /// </summary>
        [Column(SqlDbType.NVarChar, 511, true)]
        Vendor,

        /// <summary>
        /// Version for which the audit schema was defined.
        /// </summary>
        [Column(SqlDbType.NVarChar, 511, true)]
        Version
    }
}
