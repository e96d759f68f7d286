/*
 * Maps the AuditStoreDatabase table. Each row points at an AuditStore and records a Guid, a name,
 * a server, a database, extra connection parameters and a type.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("AuditStoreDatabase")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(3)]
    public enum AuditStoreDatabase {
        [Column(SqlDbType.Int, false, true)]
        Id,
        
        [Column(SqlDbType.Int, false, false, typeof(AuditStore), 0)]
        AuditStoreId,
        
        [Column(SqlDbType.UniqueIdentifier)]
        Guid,
        
        [Column(SqlDbType.NVarChar, 128)]
        Name,
        
        [Column(SqlDbType.NVarChar, 255)]
        Server,
        
        [Column(SqlDbType.NVarChar, 255)]
        Database,
        
        [Column(SqlDbType.NVarChar, 1024, true)]
        AdditionalConnectionParameters,
        
        [Column(SqlDbType.Int)]
        Type
    }
}
