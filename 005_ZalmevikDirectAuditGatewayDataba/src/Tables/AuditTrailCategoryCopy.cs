/*
 * Maps the table counterpart of the AuditTrailCategory view, with the same four columns plus key
 * and uniqueness attributes.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    /// <summary>
    /// Values 1 and 2 are ProductID and CategoryID, so this constraint covers that pair.
    /// </summary>
    [UniqueConstraint(1, 2)]
    [PrimaryConstraint(0)]
    [Table("AuditTrailCategoryCopy")]
    public enum AuditTrailCategoryCopy {
        [Column(SqlDbType.Int, false, true)]
        UniqueID,
        
        /// <summary>
        /// Points at AuditTrailProductCopy, not the view, which links copy to copy.
        /// </summary>
        [Column(SqlDbType.SmallInt, false, false, typeof(AuditTrailProductCopy), 0)]
        ProductID,
        
        [Column(SqlDbType.SmallInt)]
        CategoryID,
        
        [Column(SqlDbType.NVarChar, 511)]
        Category
    }
}
