/*
 * Maps the Publication table: a location key, the time it was last published and a VarBinary(85)
 * value for who published it.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("Publication")]
    [PrimaryConstraint(0)]
    public enum Publication {
        [Column(SqlDbType.NVarChar, 255)]
        Location,
        
        [Column(SqlDbType.DateTime)]
        LastPublishedTime,
        
        [Column(SqlDbType.VarBinary, 85)]
        LastPublishedBy
    }
}
