/*
 * Maps the BaseAuditEventGroup view. It holds an event group name and description, a category
 * name, an event ID, a level, a locale, flags and an event type, with no references to other maps.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("BaseAuditEventGroup")]
    public enum BaseAuditEventGroup {
        [Column(SqlDbType.BigInt, false, true)]
        Id,
        
        [Column(SqlDbType.NVarChar, 256, false)]
        EventGroup,
        
        /// <summary>
        /// A length of -1 matches SqlMetaData.Max, so the description has no fixed length.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1, false)]
        EventGroupDescription,
        
        [Column(SqlDbType.NVarChar, 511, false, false)]
        Category,
        
        [Column(SqlDbType.Int, false)]
        EventID,
        
        /// <summary>
        /// Level is the only member here whose second argument is true.
        /// </summary>
        [Column(SqlDbType.SmallInt, true)]
        Level,
        
        [Column(SqlDbType.Bit, false)]
        HasRole,
        
        [Column(SqlDbType.Int)]
        LocaleID,
        
        [Column(SqlDbType.Bit, false)]
        Visible,
        
        [Column(SqlDbType.SmallInt, false)]
        AuditEventType
    }
}
