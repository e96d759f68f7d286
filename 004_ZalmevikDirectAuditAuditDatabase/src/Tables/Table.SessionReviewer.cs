using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description of the SessionReviewer table.
    /// </summary>
    [Table("SessionReviewer")]
    [PrimaryConstraint(0)]
    [Index(2, 1)]
    
    public enum SessionReviewer
    {
        /// <summary>
        /// Unique id of the row.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// The session id of the recorded session.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), (int)Session.SessionId)]
        SessionId,

        /// <summary>
        /// The SID of the reviewer.
        /// </summary>
        [Column(SqlDbType.VarBinary, 85)]
        ReviewerSid,

        /// <summary>
        /// The type of the reviever. Currently two reviever types are supported. auditors or general users.
        /// </summary>
        [Column(SqlDbType.Int)]
        TrusteeType
    }
}
