/*
 * Maps the AuditStoreTrustedCollector table. It has the same shape as AuditStoreTrustedAgent.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    /// <summary>
    /// The key covers values 0 and 1: the store and the Id string.
    /// </summary>
    [PrimaryConstraint(0, 1)]
    [Table("AuditStoreTrustedCollector")]
    public enum AuditStoreTrustedCollector {
        [Column(SqlDbType.Int, false, false, typeof(AuditStore), 0)]
        AuditStoreId,
        
        [Column(SqlDbType.NVarChar, 1024)]
        Id
    }
}
