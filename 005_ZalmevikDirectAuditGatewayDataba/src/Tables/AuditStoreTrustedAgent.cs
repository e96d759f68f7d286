/*
 * Maps the AuditStoreTrustedAgent table, which lists agent ids for each audit store.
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
    [Table("AuditStoreTrustedAgent")]
    public enum AuditStoreTrustedAgent {
        [Column(SqlDbType.Int, false, false, typeof(AuditStore), 0)]
        AuditStoreId,
        
        [Column(SqlDbType.NVarChar, 1024)]
        Id
    }
}
