/*
 * Maps the table counterpart of the BaseAuditTrailEvent view. It keeps the same columns and adds
 * key and uniqueness attributes.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    /// <summary>
    /// Values 1 and 2 are CategoryID and EventID, so an event number can appear only once within a
    /// category.
    /// </summary>
    [UniqueConstraint(1, 2)]
    [PrimaryConstraint(0)]
    [Table("BaseAuditTrailEventCopy")]
    public enum BaseAuditTrailEventCopy {
        [Column(SqlDbType.BigInt, false, true)]
        Id,
        
        /// <summary>
        /// The 0 is AuditTrailCategoryCopy.UniqueID, which links copy to copy.
        /// </summary>
        [Column(SqlDbType.Int, false, false, typeof(AuditTrailCategoryCopy), 0)]
        CategoryID,
        
        [Column(SqlDbType.Int)]
        EventID,
        
        [Column(SqlDbType.SmallInt)]
        Level,
        
        [Column(SqlDbType.SmallInt)]
        ParameterCount,
        
        [Column(SqlDbType.NVarChar, 1024, false)]
        EventName,
        
        [Column(SqlDbType.SmallInt, false)]
        Result,
        
        [Column(SqlDbType.SmallInt, false)]
        Type,
        
        [Column(SqlDbType.Bit, false)]
        HasRole
    }
}
