/*
 * Maps the QueryPermission table, which grants an access right on a query to a trustee.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("QueryPermission")]
    [PrimaryConstraint(0, 2)]
    public enum QueryPermission {
        [Column(SqlDbType.VarBinary, 85)]
        TrusteeSid,
        
        [Column(SqlDbType.Int)]
        TrusteeType,
        
        [Column(SqlDbType.Int, false, false, typeof(Query), 0)]
        QueryId,
        
        [Column(SqlDbType.Int)]
        AccessRight
    }
}
