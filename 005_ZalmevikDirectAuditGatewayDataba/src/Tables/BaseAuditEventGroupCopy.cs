/*
 * Maps the table counterpart of the BaseAuditEventGroup view. It has the same columns, arguments
 * and order, and adds only a key.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    /// <summary>
    /// The key is value 0, Id, as it is in the view.
    /// </summary>
    [PrimaryConstraint(0)]
    [Table("BaseAuditEventGroupCopy")]
    public enum BaseAuditEventGroupCopy {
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
