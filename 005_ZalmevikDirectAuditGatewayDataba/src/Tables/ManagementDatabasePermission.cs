/*
 * Maps the ManagementDatabasePermission table: a trustee SID, trustee type and access right, keyed
 * on TrusteeSid alone.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [PrimaryConstraint(0)]
    [Table("ManagementDatabasePermission")]
    public enum ManagementDatabasePermission {
        [Column(SqlDbType.VarBinary, 85)]
        TrusteeSid,
        
        [Column(SqlDbType.Int)]
        TrusteeType,
        
        [Column(SqlDbType.Int)]
        AccessRight
    }
}
