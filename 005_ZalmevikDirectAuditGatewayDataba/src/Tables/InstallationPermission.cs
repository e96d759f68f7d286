/*
 * Maps the InstallationPermission table: a trustee SID, trustee type and access right, with the
 * key on TrusteeSid alone.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("InstallationPermission")]
    [PrimaryConstraint(0)]
    public enum InstallationPermission {
        [Column(SqlDbType.VarBinary, 85)]
        TrusteeSid,
        
        [Column(SqlDbType.Int)]
        TrusteeType,
        
        [Column(SqlDbType.Int)]
        AccessRight
    }
}
