/*
 * Maps the AuditTrailEvent view. Its rows carry a time, machine, user name and SID, session,
 * parameter text and process session id, and point at BaseAuditTrailEvent through Id.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("AuditTrailEvent")]
    public enum AuditTrailEvent {
        /// <summary>
        /// The 0 is BaseAuditTrailEvent.Id, which is also a BigInt.
        /// </summary>
        [Column(SqlDbType.BigInt, false, false, typeof(BaseAuditTrailEvent), 0)]
        Id,
        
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
        /// A length of -1 matches SqlMetaData.Max, the value used for max-sized text.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1, true)]
        Parameters,
        
        [Column(SqlDbType.Decimal, 20, true)]
        ProcessSessionId,
        
        /// <summary>
        /// This member has the implicit value 8. AuditTrailEventParameterValues references it by
        /// that number, so moving it would break that link.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        UniqueId
    }
}
