/*
 * Maps the RawData view. Each row, set by session and sequence, holds a capture time and BigInt
 * timestamp, a TinyInt type, screen and pixel dimensions, terminal bytes, tag text, a line number,
 * two flags and a size.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [View("RawData")]
    public enum RawData {
        [Column(SqlDbType.BigInt)]
        Id,
        
        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,
        
        [Column(SqlDbType.Int)]
        Sequence,
        
        [Column(SqlDbType.DateTime)]
        CapturedTime,
        
        /// <summary>
        /// Command.TimeStamp is a DateTime, but this TimeStamp is a BigInt.
        /// </summary>
        [Column(SqlDbType.BigInt)]
        TimeStamp,
        
        [Column(SqlDbType.TinyInt)]
        Type,
        
        [Column(SqlDbType.Int, true)]
        ScreenWidth,
        
        [Column(SqlDbType.Int, true)]
        ScreenHeight,
        
        [Column(SqlDbType.Int, true)]
        PixelWidth,
        
        [Column(SqlDbType.Int, true)]
        PixelHeight,
        
        /// <summary>
        /// A length of -1 matches SqlMetaData.Max, here used for binary data with no fixed size.
        /// </summary>
        [Column(SqlDbType.VarBinary, -1, true)]
        TerminalData,
        
        [Column(SqlDbType.NVarChar, -1, true)]
        Tag,
        
        [Column(SqlDbType.Int, true)]
        LineNumber,
        
        [Column(SqlDbType.Bit)]
        IsEnterCommand,
        
        [Column(SqlDbType.Bit)]
        IsSkipped,
        
        [Column(SqlDbType.BigInt, true)]
        Size
    }
}
