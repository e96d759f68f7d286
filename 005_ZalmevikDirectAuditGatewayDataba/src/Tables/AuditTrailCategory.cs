/*
 * Maps the AuditTrailCategory view, which carries no constraint attributes.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("AuditTrailCategory")]
    public enum AuditTrailCategory {
        [Column(SqlDbType.Int, false, true)]
        UniqueID,
        
        /// <summary>
        /// The 0 is the implicit value of AuditTrailProduct.ProductID, which is also a SmallInt.
        /// </summary>
        [Column(SqlDbType.SmallInt, false, false, typeof(AuditTrailProduct), 0)]
        ProductID,
        
        [Column(SqlDbType.SmallInt)]
        CategoryID,
        
        [Column(SqlDbType.NVarChar, 511)]
        Category
    }
}
