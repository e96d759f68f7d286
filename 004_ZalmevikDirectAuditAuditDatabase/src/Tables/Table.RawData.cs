using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Defines the table RawData.
    /// </summary>
    [Table("RawData")]
    [Index(1, 2, 4, 12, 13)]
    [FullTextColumn(11)]
    [UniqueConstraint(1, 2)]
    [PrimaryConstraint(0)]
    public enum RawData
    {
        /// <summary>
        /// The unique identifier for the record.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// The session identifier.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), (int)Session.SessionId)]
        SessionId,

        /// <summary>
        /// The sequence number for the record.
        /// </summary>
        [Column(SqlDbType.Int)]
        Sequence,

        /// <summary>
        /// The captured time.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        CapturedTime,

        /// <summary>
        /// The time-stamp.
        /// </summary>
        [Column(SqlDbType.BigInt)]
        TimeStamp,

        /// <summary>
        /// The type of the data.
        /// </summary>
        [Column(SqlDbType.TinyInt)]
        Type,

        /// <summary>
        /// The width of in-memory screen model.
        /// </summary>
        [Column(SqlDbType.Int, true)]
        ScreenWidth,

        /// <summary>
        /// The height of the screen model.
        /// </summary>
        [Column(SqlDbType.Int, true)]
        ScreenHeight,

        /// <summary>
        /// The width of the actual terminal window.
        /// </summary>
        [Column(SqlDbType.Int, true)]
        PixelWidth,

        /// <summary>
        /// The height of the actual terminal window.
        /// </summary>
        [Column(SqlDbType.Int, true)]
        PixelHeight,

        /// <summary>
        /// The raw payload data.
        /// </summary>
        [Column(SqlDbType.VarBinary, -1, true)]
        TerminalData,

        /// <summary>
        /// Searchable tag to find cut and paste etc.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1, true)]
        Tag,

        /// <summary>
        /// The line number of the data stream the record was recorded.
        /// </summary>
        [Column(SqlDbType.Int, true)]
        LineNumber,

        /// <summary>
        /// SHell only: indicates if the line was an enter command.
        /// </summary>
        [Column(SqlDbType.Bit)]
        IsEnterCommand,

        /// <summary>
        /// Sql only: indicates if the record was explicitly skipped. Should be treated as ture is field is null
        /// </summary>
        [Column(SqlDbType.Bit, true)]
        IsSkipped,

        /// <summary>
        /// Nullable, like Size in Command, Session and Snapshot; readers must handle a missing
        /// size. Index 15 lies outside the table's indexes, which cover columns 1, 2, 4, 12 and 13.
        /// </summary>
        [Column(SqlDbType.BigInt, true)]
        Size
    }
}
