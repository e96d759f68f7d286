/*
 * Maps the AuditStoreSite table, holding site names and a type for each audit store.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("AuditStoreSite")]
    [PrimaryConstraint(0, 1)]
    public enum AuditStoreSite {
        [Column(SqlDbType.Int, false, false, typeof(AuditStore), 0)]
        AuditStoreId,
        
        [Column(SqlDbType.NVarChar, 255)]
        Name,
        
        [Column(SqlDbType.Int)]
        Type
    }
}
