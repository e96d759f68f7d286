/*
 * Maps the BaseAuditTrailEvent view. Each event has a category reference, an event number, a
 * level, a parameter count, a name, a result, a type and a role flag.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("BaseAuditTrailEvent")]
    public enum BaseAuditTrailEvent {
        /// <summary>
        /// AuditTrailEvent.Id references this member as value 0, so it must stay first.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,
        
        /// <summary>
        /// The 0 is AuditTrailCategory.UniqueID, an Int, not its SmallInt CategoryID.
        /// </summary>
        [Column(SqlDbType.Int, false, false, typeof(AuditTrailCategory), 0)]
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
