using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Defines the table Session.
    /// </summary>
    [Table("Session")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(5)]
    [Index(new int[] { 11, 2 }, new int[] { 5 })]
    [Index(new int[] { 21, 9 }, new int[] { 5 })]
    [Index(new int[] { 4, 19 }, new int[] { 5 })]
    [Index(new int[] { 13 }, new int[] { 5 })]
    public enum Session
    {
        /// <summary>
        /// The unique identifier for the session.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// The universal time for the timezone the session was generated.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier)]
        Zone,

        /// <summary>
        /// The machine name in windows format.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        MachineName,

        [Column(SqlDbType.BigInt)]
        MachineAddress,

        /// <summary>
        /// The id returned from KRB5 for the start service connection.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        MachinePrincipal,

        /// <summary>
        /// The global unique id for the session.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier)]
        SessionId,

        /// <summary>
        /// Indicates if the record is the original record or a sub record.
        /// </summary>
        [Column(SqlDbType.Bit)]
        IsHeadRecord,

        /// <summary>
        /// The sid of the agent.
        /// </summary>
        [Column(SqlDbType.VarBinary, 85)]
        AgentSid,

        /// <summary>
        /// The KRB5 timezone.
        /// </summary>
        [Column(SqlDbType.NVarChar, 64, true)]
        TimeZone,

        /// <summary>
        /// The start time for the session.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        StartTime,

        /// <summary>
        /// The time offset from the zone to UTC time.
        /// </summary>
        [Column(SqlDbType.BigInt)]
        TimeStampOffset,

        /// <summary>
        /// The username as integrated in the environment.
        /// </summary>
        [Column(SqlDbType.NVarChar, 511)]
        UserName,

        [Column(SqlDbType.NVarChar, 50)]
        UnixName,

        /// <summary>
        /// The user as identified in the card.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        DisplayName,

        /// <summary>
        /// Indicates if the user is a domain user.
        /// </summary>
        [Column(SqlDbType.Bit)]
        IsAdUser,

        /// <summary>
        /// The sid for the user.
        /// </summary>
        [Column(SqlDbType.VarBinary, 85)]
        AdUserSid,

        /// <summary>
        /// The unix tty of the user.
        /// </summary>
        [Column(SqlDbType.NVarChar, 128)]
        Tty,

        /// <summary>
        /// The client machine name.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        ClientName,

        /// <summary>
        /// The ip address of the client machine.
        /// </summary>
        [Column(SqlDbType.BigInt)]
        ClientAddress,

        /// <summary>
        /// The current state of the session.
        /// </summary>
        [Column(SqlDbType.SmallInt)]
        State,

        /// <summary>
        /// Specifies the time the session has been finished. If the end time is set but state is still in-progress the
        /// cleanup job will kick in and check the end time + 10 min.
        /// </summary>
        [Column(SqlDbType.DateTime, true)]
        EndTime,

        /// <summary>
        /// Contains the exe type of the session.
        /// </summary>
        [Column(SqlDbType.TinyInt, false)]
        SessionType,

        /// <summary>
        /// Contains discard mode indication for current session.
        /// </summary>
        [Column(SqlDbType.Bit, true)]
        DiscardMode,

        [Column(SqlDbType.BigInt, true)]
        Size,

        /// <summary>
        /// The time when the row has been changed on the server.
        /// </summary>
        [Column(SqlDbType.Timestamp)]
        RowVersion,
    }
}
