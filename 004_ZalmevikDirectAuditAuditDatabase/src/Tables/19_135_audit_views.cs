/*
 * Declares three views, RawData, Session and Status, as enums whose members list each view's
 * columns in order, with a SqlDbType and, for some, further Column arguments; unlike the table
 * enums, they carry no primary, unique or full-text attributes.
 */
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    [View("RawData")]
    public enum URawData
    {
        [Column(SqlDbType.UniqueIdentifier)]
        Session_Id,
        [Column(SqlDbType.Int)]
        Sequence,
        [Column(SqlDbType.DateTime)]
        CapturedTime,
        [Column(SqlDbType.Int)]
        Type,
        [Column(SqlDbType.Int, true)]
        ScreenWidth,
        [Column(SqlDbType.Int, true)]
        ScreenHeight,
        [Column(SqlDbType.Int, true)]
        PixelsWidth,
        [Column(SqlDbType.Int, true)]
        PixelsHeight,
        [Column(SqlDbType.VarBinary, -1, true)]
        TerminalData,
        [Column(SqlDbType.NVarChar, -1, true)]
        Tag,
        [Column(SqlDbType.Int, true)]
        CommandSequence,
        /// <summary>
        /// Id is the last of URawData's twelve members, so its implicit value is 11, whereas in the
        /// table enums Id comes first and is 0.
        /// </summary>
        [Column(SqlDbType.Int)]
        Id
    }
    [View("Session")]
    public enum USession
    {
        [Column(SqlDbType.UniqueIdentifier)]
        Id,
        [Column(SqlDbType.NVarChar, -1)]
        Comment
    }
    [View("Status")]
    public enum UStatus
    {
        [Column(SqlDbType.UniqueIdentifier)]
        Session_Id,
        [Column(SqlDbType.NVarChar, 255)]
        Auditor,
        [Column(SqlDbType.Int)]
        State,
        [Column(SqlDbType.DateTime)]
        Time
    }
}
