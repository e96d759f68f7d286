/*
 * Maps the Query table: saved queries with an owner SID, a name, a description, a max-length
 * definition and a predefined flag.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("Query")]
    [PrimaryConstraint(0)]
    public enum Query {
        /// <summary>
        /// QueryPermission.QueryId references this member as value 0.
        /// </summary>
        [Column(SqlDbType.Int, false, true)]
        Id,
        
        [Column(SqlDbType.VarBinary, 85)]
        OwnerSid,
        
        [Column(SqlDbType.NVarChar, 128)]
        Name,
        
        [Column(SqlDbType.NVarChar, 1024)]
        Description,
        
        [Column(SqlDbType.NVarChar, -1)]
        Definition,
        
        [Column(SqlDbType.Bit)]
        IsPredefined
    }
}
