using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table AuditTrailEvent.
    /// </summary>
    [Table("AuditTrailEvent")]
    [PrimaryConstraint(8)]
    [Index(new int[] { 3, 2 }, new int[] { 0, 1, 6 })]
    [Index(new int[] { 1 }, new int[] { 0, 2, 3, 6 })]
    public enum AuditTrailEvent
    {
        /// <summary>
        /// Unique identifier of the new event.
        /// </summary>
        [Column(SqlDbType.BigInt, false, false, typeof(BaseAuditTrailEvent), (int)BaseAuditTrailEvent.Id)]
        Id,

        /// <summary>
        /// Event timestamp.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        EventTime,

        /// <summary>
        /// machine where the event occured.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        Machine,

        /// <summary>
        /// name under which the event was generated.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255, true)]
        Username,

        /// <summary>
        /// user identifier.
        /// </summary>
        [Column(SqlDbType.VarBinary, 85, true)]
        UserSid,

        /// <summary>
        /// session id.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, true)]
        SessionID,

        /// <summary>
        /// The parameters returned from the event.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1, true)]
        Parameters,

        /// <summary>
        /// process session id.
        /// </summary>
        [Column(SqlDbType.Decimal, 20, true)]
        ProcessSessionId,

        /// <summary>
        /// Unique identifier for each event row.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        UniqueId
    }
}
