/*
 * Maps the table counterpart of the AuditTrailProduct view, with the same columns and types and
 * ProductID named as the key.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [PrimaryConstraint(0)]
    [Table("AuditTrailProductCopy")]
    public enum AuditTrailProductCopy {
        /// <summary>
        /// AuditTrailCategoryCopy.ProductID references this member as value 0, so it must stay
        /// first.
        /// </summary>
        [Column(SqlDbType.SmallInt, false, true)]
        ProductID,
        
        [Column(SqlDbType.NVarChar, 511)]
        Name,
        
        [Column(SqlDbType.NVarChar, 511, true)]
        Vendor,
        
        [Column(SqlDbType.NVarChar, 511, true)]
        Version
    }
}
