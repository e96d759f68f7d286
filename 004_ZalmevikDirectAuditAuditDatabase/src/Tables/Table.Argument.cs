using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains description for the table Argument.
    /// </summary>
    [Table("Argument")]
    [UniqueConstraint(1,3)]
    [PrimaryConstraint(0)]
    public enum Argument
    {
        /// <summary>
        /// Unique id for the argument.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// The id of the session.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, false, false, typeof(Session), (int)Session.SessionId)]
        SessionId,

        /// <summary>
        /// The value of the argument.
        /// </summary>
        [Column(SqlDbType.NVarChar, 128, false)]
        Arg,

        /// <summary>
        /// Sequence number of the argument per session.
        /// </summary>
        [Column(SqlDbType.Int, false)]
        Sequence
    }
}
