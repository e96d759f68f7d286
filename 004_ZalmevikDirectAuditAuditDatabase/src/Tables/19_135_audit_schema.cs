// **********************************************************************
// DB Schema and Enums for code generation
// **********************************************************************

using Zalmevik.DirectAudit.Common.SqlClr;
using System.Data;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Constraint arguments are zero-based member positions: 0 is Id, and 1 and 2 make SessionId
    /// and SequenceNumber jointly unique, so reordering members would move the keys.
    /// </summary>
    [Table("WashData")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1, 2)]
    public enum WashData
    {
        /// <summary>
        /// No member declares an explicit value, so each member's integer value equals its
        /// zero-based position: Id is 0, SessionId 1 and SequenceNumber 2, the numbers the
        /// constraint attributes above refer to.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), 5)]
        SessionId,
        [Column(SqlDbType.Int)]
        SequenceNumber,
        [Column(SqlDbType.BigInt)]
        SystemTime,
        [Column(SqlDbType.BigInt)]
        TimeStamp,
        [Column(SqlDbType.VarBinary, -1)]
        Data,
        [Column(SqlDbType.UniqueIdentifier, true, false)]
        DesktopGuid,
        [Column(SqlDbType.BigInt, true)]
        Size,
    }

    /// <summary>
    /// WashEvent repeats WashData's first five members and key layout, so PrimaryConstraint(0) is
    /// Id and UniqueConstraint(1, 2) is SessionId with SequenceNumber; the members at positions 8
    /// and 9 are Module and Text.
    /// </summary>
    [Table("WashEvent")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1, 2)]
    [FullTextColumn(9, 8)]
    public enum WashEvent
    {
        [Column(SqlDbType.BigInt, false, true)]
        Id,
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), 5)]
        SessionId,
        [Column(SqlDbType.Int)]
        SequenceNumber,
        [Column(SqlDbType.BigInt)]
        SystemTime,
        [Column(SqlDbType.BigInt)]
        TimeStamp,
        [Column(SqlDbType.TinyInt)]
        Event,
        [Column(SqlDbType.Int)]
        Pid,
        [Column(SqlDbType.BigInt)]
        WindowId,
        /// <summary>
        /// Moving Module or Text, or inserting a member before them, changes which members sit at
        /// positions 8 and 9, the numbers passed to FullTextColumn on this enum.
        /// </summary>
        [Column(SqlDbType.NVarChar, 512, true)]
        Module,
        [Column(SqlDbType.NVarChar, -1, true)]
        Text,
        [Column(SqlDbType.Int)]
        X,
        [Column(SqlDbType.Int)]
        Y,
        [Column(SqlDbType.Int)]
        Width,
        [Column(SqlDbType.Int)]
        Height,
        [Column(SqlDbType.UniqueIdentifier, true, false)]
        DesktopGuid,
        [Column(SqlDbType.Bit, true)]
        IsAudit,
        [Column(SqlDbType.BigInt, true)]
        Size,
    }

    /// <summary>
    /// UniqueConstraint is given a single position here, so SessionId (position 1) is unique on its
    /// own rather than paired with SequenceNumber as in WashData and WashEvent.
    /// </summary>
    [Table("WashSession")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1)]
    public enum WashSession
    {
        [Column(SqlDbType.BigInt, false, true)]
        Id,
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), 5)]
        SessionId,
        [Column(SqlDbType.SmallInt)]
        PixelFormat,
        [Column(SqlDbType.VarBinary, 2048, true)]
        ColorMap,
    }
}
