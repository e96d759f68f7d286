/*
 * Maps the AuditStorePermission table, which grants an access right to a trustee for an audit
 * store.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    /// <summary>
    /// Values 0 and 1 are AuditStoreId and TrusteeSid, so the key spans the store and the trustee.
    /// </summary>
    [PrimaryConstraint(0, 1)]
    [Table("AuditStorePermission")]
    public enum AuditStorePermission {
        [Column(SqlDbType.Int, false, false, typeof(AuditStore), 0)]
        AuditStoreId,
        
        [Column(SqlDbType.VarBinary, 85)]
        TrusteeSid,
        
        [Column(SqlDbType.Int)]
        TrusteeType,
        
        [Column(SqlDbType.Int)]
        AccessRight
    }
}
