/*
 * Maps the Command view. Each row holds a session id, a sequence number, command text of up to
 * 2048 characters, two DateTime columns, a skipped flag and a size.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("Command")]
    public enum Command {
        [Column(SqlDbType.BigInt)]
        Id,
        
        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,
        
        [Column(SqlDbType.NVarChar, 2048)]
        Command,
        
        [Column(SqlDbType.Int)]
        Sequence,
        
        [Column(SqlDbType.DateTime)]
        Time,
        
        [Column(SqlDbType.DateTime)]
        TimeStamp,
        
        [Column(SqlDbType.Bit)]
        IsSkipped,
        
        /// <summary>
        /// Size is the only member here given a second argument, true.
        /// </summary>
        [Column(SqlDbType.BigInt, true)]
        Size
    }
}
