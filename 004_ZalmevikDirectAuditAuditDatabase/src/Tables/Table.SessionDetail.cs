using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table SessionDetail.
    /// </summary>
    [Table("SessionDetail")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1)]
    [FullTextColumn(2)]
    public enum SessionDetail
    {
        /// <summary>
        /// Row id.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// The id of the session.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), (int)Session.SessionId)]
        SessionId,

        /// <summary>
        /// A comment for the session.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1)]
        Comment,

        /// <summary>
        /// The time when the row has been changed on the server.
        /// </summary>
        [Column(SqlDbType.Timestamp)]
        RowVersion
    }
}
