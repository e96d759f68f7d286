/*
 * Declares the WindowsEvent table, whose rows are tied to a Session through SessionId, typed by
 * the WindowsEventType lookup, and carry process, window, module and text values.
 */
using System.Data;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables {
    /// <summary>
    /// SessionId and SequenceNumber together must be unique, and the nullable Text and Module
    /// columns are registered for full-text search.
    /// </summary>
    [Table("WindowsEvent")]
    [UniqueIndex(new[] { (int) WindowsEvent.SessionId, (int) WindowsEvent.SequenceNumber }, new[] { UniqueIndexAttribute.SortOrder.Ascending, UniqueIndexAttribute.SortOrder.Ascending }, true)]
    [FullTextColumn(new[] { (int) WindowsEvent.Text, (int) WindowsEvent.Module })]
    [PrimaryConstraint(new[] { (int) WindowsEvent.Id })]
    public enum WindowsEvent {
        // Text uses size -1 for nvarchar(max), SessionId and Time are the only columns declared
        // non-nullable, and Event is TinyInt to match WindowsEventType.Id.
        [Column(SqlDbType.BigInt, isIdentity: true)]
        Id,
        [Column(SqlDbType.UniqueIdentifier, isNullable: false, foreignKeyTable: typeof(Session), foreignKeyColumn: (int) Session.SessionId)]
        SessionId,
        [Column(SqlDbType.Int)]
        SequenceNumber,
        [Column(SqlDbType.DateTime, isNullable: false)]
        Time,
        [Column(SqlDbType.BigInt)]
        TimeStamp,
        [Column(SqlDbType.TinyInt, foreignKeyTable: typeof(WindowsEventType), foreignKeyColumn: (int) WindowsEventType.Id)]
        Event,
        [Column(SqlDbType.Int)]
        Pid,
        [Column(SqlDbType.BigInt)]
        WindowId,
        [Column(SqlDbType.NVarChar, size: 512, isNullable: true)]
        Module,
        [Column(SqlDbType.NVarChar, size: -1, isNullable: true)]
        Text,
        [Column(SqlDbType.Timestamp)]
        RowVersion
    }
}
