/*
 * Maps the AuditStoreAdministrator table, which links a VarBinary(85) trustee SID to an audit
 * store.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("AuditStoreAdministrator")]
    [PrimaryConstraint(0)]
    public enum AuditStoreAdministrator {
        [Column(SqlDbType.Int, false, false, typeof(AuditStore), 0)]
        AuditStoreId,
        
        [Column(SqlDbType.VarBinary, 85)]
        TrusteeSid
    }
}
