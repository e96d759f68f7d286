/*
 * Maps the AuditStoreActiveDatabaseHistory table as an enum whose members are its columns in
 * order. Attributes give each column's SQL type, and constraint numbers line up with the members'
 * implicit values, where Id is 0.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("AuditStoreActiveDatabaseHistory")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1, 2)]
    public enum AuditStoreActiveDatabaseHistory {
        [Column(SqlDbType.Int, false, true)]
        Id,
        
        [Column(SqlDbType.Int, false, false, typeof(AuditStore), 0)]
        AuditStoreId,
        
        [Column(SqlDbType.UniqueIdentifier, false)]
        Guid,
        
        [Column(SqlDbType.DateTime, false)]
        ActiveTime
    }
}
