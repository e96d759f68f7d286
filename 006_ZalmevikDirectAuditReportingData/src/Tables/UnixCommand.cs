/*
 * Declares the UnixCommand table, whose rows hold a command text with a sequence number and times,
 * each tied to a Session through its SessionId column.
 */
using System.Data;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables {
    /// <summary>
    /// The unique index on SessionId plus Sequence lets each sequence number appear only once per
    /// session, with both keys sorted ascending.
    /// </summary>
    [Table("UnixCommand")]
    [UniqueIndex(new[] { (int) UnixCommand.SessionId, (int) UnixCommand.Sequence }, new[] { UniqueIndexAttribute.SortOrder.Ascending, UniqueIndexAttribute.SortOrder.Ascending }, true)]
    [PrimaryConstraint(new[] { (int) UnixCommand.Id })]
    public enum UnixCommand {
        // SessionId, Command, Sequence, Time and TimeStamp are declared non-nullable, and
        // RowVersion is a SQL Server rowversion the server updates on every write.
        [Column(SqlDbType.BigInt, isIdentity: true)]
        Id,
        [Column(SqlDbType.UniqueIdentifier, isNullable: false, foreignKeyTable: typeof(Session), foreignKeyColumn: (int) Session.SessionId)]
        SessionId,
        [Column(SqlDbType.NVarChar, size: 2048, isNullable: false)]
        Command,
        [Column(SqlDbType.Int, isNullable: false)]
        Sequence,
        [Column(SqlDbType.DateTime, isNullable: false)]
        Time,
        [Column(SqlDbType.BigInt, isNullable: false)]
        TimeStamp,
        [Column(SqlDbType.Timestamp)]
        RowVersion
    }
}
