/*
 * Maps the AuditTrailProduct view. Vendor and Version pass a third argument, true, that Name
 * lacks.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("AuditTrailProduct")]
    public enum AuditTrailProduct {
        /// <summary>
        /// AuditTrailCategory.ProductID references this member as value 0, so it must stay first.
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
