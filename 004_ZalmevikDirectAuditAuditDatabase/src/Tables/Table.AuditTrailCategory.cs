using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table AuditTrailCategory.
    /// </summary>
    [Table("AuditTrailCategory")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1, 2)]
    public enum AuditTrailCategory
    {
        /// <summary>
        /// Unique identifier attributed by dbo.AuditTrailCategory when the row is added. Primary key.
        /// </summary>
        [Column(SqlDbType.Int, false, true)]
        UniqueID,

        /// <summary>
        /// unique identifier of the audit product.
        /// </summary>
        [Column(SqlDbType.SmallInt, false, false, typeof(AuditTrailProduct), (int)AuditTrailProduct.ProductID)]
        ProductID,

        /// <summary>
        /// Eventview category.
        /// </summary>
        [Column(SqlDbType.SmallInt)]
        CategoryID,

        /// <summary>
        /// Name of the category.
        /// </summary>
        [Column(SqlDbType.NVarChar, 511)]
        Category
    }
}
