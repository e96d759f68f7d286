/*
 * Maps the AuditTrailSpoolEvents table. Unlike AuditTrailEvent, its rows hold the product and
 * category as text and carry an EventID directly instead of referencing other maps. The remaining
 * columns repeat AuditTrailEvent's types and sizes.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [PrimaryConstraint(0)]
    [Table("AuditTrailSpoolEvents")]
    public enum AuditTrailSpoolEvents {
        [Column(SqlDbType.Int, false, true)]
        Id,
        
        [Column(SqlDbType.NVarChar, 511)]
        Product,
        
        [Column(SqlDbType.NVarChar, 511)]
        Category,
        
        [Column(SqlDbType.Int)]
        EventID,
        
        [Column(SqlDbType.DateTime)]
        EventTime,
        
        [Column(SqlDbType.NVarChar, 255)]
        Machine,
        
        [Column(SqlDbType.NVarChar, 255, true)]
        Username,
        
        [Column(SqlDbType.VarBinary, 85, true)]
        UserSid,
        
        [Column(SqlDbType.UniqueIdentifier, true)]
        SessionID,
        
        /// <summary>
        /// A length of -1 matches SqlMetaData.Max, the length used for max-sized columns.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1, true)]
        Parameters,
        
        [Column(SqlDbType.Decimal, 20, true)]
        ProcessSessionId
    }
}
