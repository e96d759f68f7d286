/*
 * Maps the DesktopInfo view: a BigInt id, a Guid, a name and the role used, with no constraint or
 * reference attributes.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("DesktopInfo")]
    public enum DesktopInfo {
        [Column(SqlDbType.BigInt)]
        DesktopId,
        
        [Column(SqlDbType.UniqueIdentifier)]
        DesktopGuid,
        
        [Column(SqlDbType.NVarChar, 255)]
        DesktopName,
        
        [Column(SqlDbType.NVarChar, 255)]
        RoleUsed
    }
}
