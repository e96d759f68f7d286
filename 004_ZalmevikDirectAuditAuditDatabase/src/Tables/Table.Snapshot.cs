using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table Snapshot.
    /// </summary>
    [Table("Snapshot")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1,2)]
    public enum Snapshot
    {
        /// <summary>
        /// Unique id of the snapshot.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// Id of the session.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), (int)Session.SessionId)]
        SessionId,

        /// <summary>
        /// The sequence number of the data stream.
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
        /// The raw payload data.
        /// </summary>
        [Column(SqlDbType.VarBinary, -1, true)]
        TerminalData,

        /// <summary>
        /// Nullable; the unique constraint on SessionId and Sequence allows one snapshot per
        /// sequence number, so size adds no key.
        /// </summary>
        [Column(SqlDbType.BigInt, true)]
        Size
    }

}
