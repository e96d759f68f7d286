using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Defines the table Command.
    /// </summary>
    [Table("Command")]
    [Index(4)]
    [PrimaryConstraint(0)]
    [UniqueIndex(new int[]{ 1, 3 }, new int[] { 4 }, false)]
    [FullTextColumn(2)]
    public enum Command
    {
        /// <summary>
        /// The unique command id.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// The id of the session.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), (int)Session.SessionId)]
        SessionId,

        /// <summary>
        /// Contains an artificial command.
        /// </summary>
        [Column(SqlDbType.NVarChar, 2048, false)]
        Command,

        /// <summary>
        /// The sequence number of the command.
        /// </summary>
        [Column(SqlDbType.Int, false)]
        Sequence,

        /// <summary>
        /// Contains the time the command was recorded in the session.
        /// </summary>
        [Column(SqlDbType.DateTime, false)]
        Time,

        [Column(SqlDbType.BigInt, false)]
        TimeStamp,

        [Column(SqlDbType.Bit, true)]
        IsSkipped,

        [Column(SqlDbType.BigInt, true)]
        Size
    }
}
