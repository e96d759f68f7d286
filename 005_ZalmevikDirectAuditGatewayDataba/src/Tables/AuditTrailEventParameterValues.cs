/*
 * Maps the AuditTrailEventParameterValues view. Each row has TinyInt position and sequence numbers
 * and up to 1024 characters of text.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("AuditTrailEventParameterValues")]
    public enum AuditTrailEventParameterValues {
        /// <summary>
        /// 8 is the implicit value of AuditTrailEvent.UniqueId: Id is 0 and ProcessSessionId is 7.
        /// </summary>
        [Column(SqlDbType.BigInt, false, false, typeof(AuditTrailEvent), 8)]
        EventInstanceId,
        
        [Column(SqlDbType.TinyInt, false)]
        ParameterPosition,
        
        [Column(SqlDbType.TinyInt, false)]
        SequenceNumber,
        
        [Column(SqlDbType.NVarChar, 1024, false)]
        TextValue
    }
}
