/*
 * Maps the gateway database's session audit views and the SystemProperty table onto C# enums. Each
 * enum carries a View or Table attribute naming the database object, and each member stands for
 * one column whose Column attribute records its SqlDbType plus, where given, a length and boolean
 * flags. Members take implicit ordinals from 0 in declaration order, and the PrimaryConstraint
 * attribute and the SessionReviewer.SessionId column refer to columns by those ordinals, so member
 * order is part of the mapping. Some view names are described twice, by Session and USession and
 * by Status and UStatus, each with its own column set. SystemPropertyItem instead lists named
 * properties with Property attributes.
 */
using System;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tables
{
    #region Table Definitions

    /// <summary>
    /// SessionReviewer refers to SessionId here by casting it to int, which gives 5 from the
    /// implicit ordinals Id 0, Zone 1, MachineName 2, MachineAddress 3 and MachinePrincipal 4, so
    /// inserting or moving members above SessionId changes the number it passes.
    /// </summary>
    [View( "Session" )]
    public enum Session
    {
        [Column(SqlDbType.BigInt)]
        Id,

        [Column(SqlDbType.UniqueIdentifier)]
        Zone,

        [Column(SqlDbType.NVarChar, 255)]
        MachineName,

        [Column(SqlDbType.BigInt)]
        MachineAddress,

        [Column(SqlDbType.NVarChar, 255)]
        MachinePrincipal,

        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,

        [Column(SqlDbType.Bit)]
        IsHeadRecord,

        [Column(SqlDbType.VarBinary, 85)]
        AgentSid,

        [Column(SqlDbType.NVarChar, 64, true)]
        TimeZone,

        [Column(SqlDbType.DateTime)]
        StartTime,

        [Column(SqlDbType.BigInt)]
        TimeStampOffset,

        [Column(SqlDbType.NVarChar, 511)]
        UserName,

        [Column(SqlDbType.NVarChar, 50)]
        UnixName,

        [Column(SqlDbType.NVarChar, 255)]
        DisplayName,

        [Column(SqlDbType.Bit)]
        IsAdUser,

        [Column(SqlDbType.VarBinary, 85)]
        AdUserSid,

        [Column(SqlDbType.NVarChar, 128)]
        Tty,

        [Column(SqlDbType.NVarChar, 255)]
        ClientName,

        [Column(SqlDbType.BigInt)]
        ClientAddress,

        [Column(SqlDbType.Int)]
        State,

        [Column(SqlDbType.DateTime, true)]
        EndTime,

        [Column(SqlDbType.Int)]
        AuditStoreId,

        [Column(SqlDbType.NVarChar, 64)]
        AuditStoreName,

        [Column(SqlDbType.Int)]
        AuditDatabaseId,

        [Column(SqlDbType.Bit)]
        AgentConnected,

        [Column(SqlDbType.TinyInt, false)]
        SessionType,

        /// <summary>
        /// Timestamp is SQL Server's rowversion type: the server generates a new binary value
        /// whenever the row is updated, so comparing it shows whether a row changed since it was
        /// read.
        /// </summary>
        [Column(SqlDbType.Timestamp)]
        RowVersion,

        [Column(SqlDbType.Bit)]
        VideoAvailable,

        [Column(SqlDbType.Bit, true)]
        DiscardMode,

        /// <summary>
        /// Size is declared the same way, BigInt with the flag true, in Snapshot, WashData and
        /// WashEvent.
        /// </summary>
        [Column(SqlDbType.BigInt, true)]
        Size
    }

    [View("SessionDetail")]
    public enum SessionDetail
    {
        [Column(SqlDbType.BigInt)]
        Id,

        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,

        /// <summary>
        /// A length of -1 is the ADO.NET convention for a MAX-length column, here nvarchar(max);
        /// the other -1 lengths below follow the same convention.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1)]
        Comment,

        [Column(SqlDbType.Timestamp)]
        RowVersion
    }
    
    
    [View( "SessionReviewer" )]
    public enum SessionReviewer
    {
        [Column( SqlDbType.BigInt )]
        Id,

        /// <summary>
        /// Unlike the other columns, this one passes two false flags, the Session enum type and 5,
        /// the ordinal of Session.SessionId, tying this column to that member of the Session view.
        /// </summary>
        [Column( SqlDbType.UniqueIdentifier, false, false, typeof( Session ), (int)Session.SessionId )]
        SessionId,

        [Column( SqlDbType.VarBinary, 85 )]
        ReviewerSid,

        [Column( SqlDbType.Int )]
        TrusteeType
    }

    [View("Snapshot")]
    public enum Snapshot
    {
        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,

        [Column(SqlDbType.Int)]
        Sequence,

        [Column(SqlDbType.DateTime)]
        CapturedTime,

        [Column(SqlDbType.BigInt)]
        TimeStamp,

        [Column(SqlDbType.VarBinary, -1, true)]
        TerminalData,

        [Column(SqlDbType.BigInt, true)]
        Size
    }

    [View("Status")]
    public enum Status
    {
        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,

        [Column(SqlDbType.NVarChar, 255)]
        Auditor,

        [Column(SqlDbType.TinyInt)]
        State,

        [Column(SqlDbType.DateTime)]
        Time,

        [Column(SqlDbType.NVarChar, -1, true)]
        Comment,

        [Column(SqlDbType.Timestamp)]
        RowVersion
    }

    /// <summary>
    /// The argument 0 matches the ordinal of Name, the first member, so Name must stay first or
    /// this literal must change with it.
    /// </summary>
    [PrimaryConstraint(0)]
    [Table("SystemProperty")]
    public enum SystemProperty
    {
        [Column(SqlDbType.NVarChar, 128)]
        Name,

        /// <summary>
        /// Variant is sql_variant, which holds values of different base SQL types in one column;
        /// Hugevalue provides an nvarchar(max) column next to it.
        /// </summary>
        [Column(SqlDbType.Variant, true)]
        Value,

        [Column(SqlDbType.NVarChar, -1, true)]
        Hugevalue
    }

    /// <summary>
    /// Has no View or Table attribute, and its members use Property rather than Column attributes,
    /// each giving a SqlDbType and sometimes a length.
    /// </summary>
    public enum SystemPropertyItem
    {
        [Property(SqlDbType.UniqueIdentifier)]
        SystemId,

        [Property(SqlDbType.NVarChar, 64)]
        SystemName,

        [Property(SqlDbType.NVarChar, 64)]
        SystemVersion,

        [Property(SqlDbType.DateTime)]
        LastUpdateTime,

        [Property( SqlDbType.NVarChar, 128 )]
        UserName,

        [Property( SqlDbType.NVarChar, 128 )]
        Password,

        [Property( SqlDbType.Bit )]
        IsWindowsAuthentication,

        [Property( SqlDbType.NVarChar, 128 )]
        DisplayName,

        [Property( SqlDbType.VarBinary, 85 )]
        Administrator,

        [Property( SqlDbType.NVarChar, 255 )]
        ReportingDatabaseServer,

        [Property( SqlDbType.NVarChar, 255 )]
        ReportingDatabaseName,

        [Property( SqlDbType.NVarChar, 255 )]
        ReportingEngine,

        [Property( SqlDbType.Int )]
        AlertProcessingInterval,

        [Property( SqlDbType.Int )]
        AlertProcessingIntervalUnit,

        [Property( SqlDbType.Int )]
        ReportingSyncInterval,

        [Property( SqlDbType.Int )]
        ReportingSyncIntervalUnit,

        [Property( SqlDbType.Int )]
        ReportingSyncSchedule,

        [Property( SqlDbType.NVarChar, -1 )]
        PopupMessage,

        [Property( SqlDbType.NVarChar, 512 )]
        PopupMessageFile,

        [Property( SqlDbType.NVarChar, 512 )]
        PopupImageFile,

        [Property( SqlDbType.NVarChar, -1 )]
        PopupImage,

        [Property( SqlDbType.Bit )]
        PopupEnabled,

        [Property( SqlDbType.Bit )]
        DisableVideoAudit,

        [Property( SqlDbType.Bit )]
        DisableReviewingOwnSession,

        [Property( SqlDbType.Bit )]
        DisableDeletingOwnSession,

        [Property( SqlDbType.NVarChar, 255 )]
        AuditManagementServer
    }

    /// <summary>
    /// The U-prefixed enums name their session key Session_Id, or Id in USession, where the other
    /// enums use SessionId.
    /// </summary>
    [View("Command")]
    public enum UCommand
    {
        [Column(SqlDbType.UniqueIdentifier)]
        Session_Id,

        [Column(SqlDbType.NVarChar, 128)]
        Command,

        [Column(SqlDbType.Int)]
        Sequence,

        [Column(SqlDbType.DateTime)]
        Time,

        [Column(SqlDbType.Int)]
        Id
    }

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

        [Column(SqlDbType.Int)]
        Id
    }

    /// <summary>
    /// Names the same Session view as the Session enum but with a different column set: Id here is
    /// a UniqueIdentifier, AdUserSid is NVarChar 255 rather than VarBinary 85, Comment is included,
    /// and TimeZone, TimeStampOffset, RowVersion, DiscardMode and Size are absent.
    /// </summary>
    [View("Session")]
    public enum USession
    {
        [Column(SqlDbType.UniqueIdentifier)]
        Zone,

        [Column(SqlDbType.NVarChar, 255)]
        MachineName,

        [Column(SqlDbType.BigInt)]
        MachineAddress,

        [Column(SqlDbType.NVarChar, 255)]
        MachinePrincipal,

        [Column(SqlDbType.UniqueIdentifier)]
        Id,

        [Column(SqlDbType.Bit)]
        IsHeadRecord,

        [Column(SqlDbType.VarBinary, 85)]
        AgentSid,

        [Column(SqlDbType.DateTime)]
        StartTime,

        [Column(SqlDbType.NVarChar, 511)]
        UserName,

        [Column(SqlDbType.NVarChar, 50)]
        UnixName,

        [Column(SqlDbType.NVarChar, 255)]
        DisplayName,

        [Column(SqlDbType.Bit)]
        IsAdUser,

        [Column(SqlDbType.NVarChar, 255)]
        AdUserSid,

        [Column(SqlDbType.NVarChar, 128)]
        Tty,

        [Column(SqlDbType.NVarChar, 255)]
        ClientName,

        [Column(SqlDbType.BigInt)]
        ClientAddress,

        [Column(SqlDbType.Int)]
        State,

        [Column(SqlDbType.DateTime, true)]
        EndTime,

        [Column(SqlDbType.NVarChar, -1)]
        Comment,

        [Column(SqlDbType.Int)]
        AuditStoreId,

        [Column(SqlDbType.NVarChar, 64)]
        AuditStoreName,

        [Column(SqlDbType.Int)]
        AuditDatabaseId,

        [Column(SqlDbType.Bit)]
        AgentConnected,

        [Column(SqlDbType.TinyInt, false)]
        SessionType,

        [Column(SqlDbType.Bit)]
        VideoAvailable
    }

    /// <summary>
    /// Names the same Status view as the Status enum, but declares State as Int instead of TinyInt
    /// and leaves out Comment and RowVersion.
    /// </summary>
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

    /// <summary>
    /// WashData, WashEvent and WashSession each carry a BigInt Id and a UniqueIdentifier SessionId;
    /// WashData and WashEvent also share SequenceNumber, SystemTime, TimeStamp and DesktopGuid.
    /// </summary>
    [View("WashData")]
    public enum WashData
    {
        [Column(SqlDbType.BigInt)]
        Id,

        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,

        [Column(SqlDbType.Int)]
        SequenceNumber,

        [Column(SqlDbType.BigInt)]
        SystemTime,

        [Column(SqlDbType.BigInt)]
        TimeStamp,

        [Column(SqlDbType.VarBinary, -1)]
        Data,

        [Column(SqlDbType.UniqueIdentifier)]
        DesktopGuid,

        [Column(SqlDbType.BigInt, true)]
        Size
    }

    [View("WashEvent")]
    public enum WashEvent
    {
        [Column(SqlDbType.BigInt)]
        Id,

        [Column(SqlDbType.UniqueIdentifier)]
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

        [Column(SqlDbType.UniqueIdentifier)]
        DesktopGuid,

        [Column(SqlDbType.Bit)]
        IsAudit,

        [Column(SqlDbType.BigInt, true)]
        Size
    }

    [View("WashSession")]
    public enum WashSession
    {
        [Column(SqlDbType.BigInt)]
        Id,

        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,

        [Column(SqlDbType.SmallInt)]
        PixelFormat,

        /// <summary>
        /// ColorMap is capped at 2048 bytes, unlike the -1 MAX length on the TerminalData and Data
        /// columns.
        /// </summary>
        [Column(SqlDbType.VarBinary, 2048, true)]
        ColorMap
    }

    #endregion Table Definitions
}
