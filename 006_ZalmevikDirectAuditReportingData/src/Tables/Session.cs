/*
 * Declares the Session table as an enum whose members are its columns, each typed by its Column
 * attribute. A member's integer value is how constraints and foreign keys refer to that column.
 * Sessions point to lookup tables for state, type and review status, and UnixCommand and
 * WindowsEvent rows point back to them through SessionId.
 */
using System.Data;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables {
    /// <summary>
    /// SessionId carries a unique constraint because the foreign keys in UnixCommand and
    /// WindowsEvent reference it, not the identity Id.
    /// </summary>
    [Table("Session")]
    [PrimaryConstraint(new[] { (int) Session.Id })]
    [UniqueConstraint(new[] { (int) Session.SessionId })]
    public enum Session {
        // Reordering members changes their integer values and so every reference to them. A size
        // of -1 means nvarchar(max). AgentSid names its Agent column by the literal 0, not by a
        // member cast.
        [Column(SqlDbType.BigInt, isIdentity: true)]
        Id,
        [Column(SqlDbType.UniqueIdentifier)]
        Zone,
        [Column(SqlDbType.NVarChar, size: 255)]
        MachineName,
        [Column(SqlDbType.NVarChar, size: 30)]
        MachineAddress,
        [Column(SqlDbType.NVarChar, size: 255)]
        MachinePrincipal,
        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,
        [Column(SqlDbType.Bit)]
        IsHeadRecord,
        [Column(SqlDbType.VarBinary, size: 85, foreignKeyTable: typeof(Agent), foreignKeyColumn: 0)]
        AgentSid,
        [Column(SqlDbType.NVarChar, size: 64, isNullable: true)]
        TimeZone,
        [Column(SqlDbType.DateTime)]
        StartTime,
        [Column(SqlDbType.BigInt)]
        TimeStampOffset,
        [Column(SqlDbType.NVarChar, size: 511)]
        UserName,
        [Column(SqlDbType.NVarChar, size: 50)]
        UnixName,
        [Column(SqlDbType.NVarChar, size: 255)]
        DisplayName,
        [Column(SqlDbType.Bit)]
        IsAdUser,
        [Column(SqlDbType.VarBinary, size: 85)]
        AdUserSid,
        [Column(SqlDbType.NVarChar, size: 128)]
        Tty,
        [Column(SqlDbType.NVarChar, size: 255)]
        ClientName,
        [Column(SqlDbType.NVarChar, size: 30)]
        ClientAddress,
        [Column(SqlDbType.SmallInt, foreignKeyTable: typeof(SessionStateType), foreignKeyColumn: (int) SessionStateType.Id)]
        State,
        [Column(SqlDbType.DateTime, isNullable: true)]
        EndTime,
        [Column(SqlDbType.TinyInt, foreignKeyTable: typeof(SessionType), foreignKeyColumn: (int) SessionType.Id)]
        Type,
        [Column(SqlDbType.NVarChar, size: -1, isNullable: true)]
        Comment,
        [Column(SqlDbType.NVarChar, size: -1)]
        SessionURI,
        [Column(SqlDbType.TinyInt, isNullable: true, foreignKeyTable: typeof(SessionReviewType), foreignKeyColumn: (int) SessionReviewType.Id)]
        ReviewStatus,
        [Column(SqlDbType.Timestamp)]
        RowVersion,
    }
}
