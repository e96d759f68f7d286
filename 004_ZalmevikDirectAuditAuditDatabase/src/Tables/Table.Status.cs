using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table Status.
    /// </summary>
    [Table("Status")]
    [PrimaryConstraint(0, 3)]
    public enum Status
    {
        /// <summary>
        /// The session id.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), (int)Session.SessionId)]
        SessionId,

        /// <summary>
        /// The user id of the auditor who set the status.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        Auditor,

        /// <summary>
        /// The state of the session.
        /// </summary>
        [Column(SqlDbType.TinyInt)]
        State,

        /// <summary>
        /// The time when the status has been set.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        Time,

        /// <summary>
        /// A comment assigned to the status change.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1, true)]
        Comment,

        /// <summary>
        /// The time when the row has been changed on the server.
        /// </summary>
        [Column(SqlDbType.Timestamp)]
        RowVersion
    }
}
