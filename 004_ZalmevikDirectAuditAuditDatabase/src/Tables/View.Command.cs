using System;
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the UCommand view.
    /// </summary>
    [View("Command")]
    public enum UCommand
    {
        /// <summary>
        /// The id of the session.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier)]
        Session_Id,

        /// <summary>
        /// Contains an artificial command.
        /// </summary>
        [Column(SqlDbType.NVarChar, 128)]
        Command,

        /// <summary>
        /// The sequence number of the command.
        /// </summary>
        [Column(SqlDbType.Int)]
        Sequence,

        /// <summary>
        /// Contains the time the command was recorded in the session.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        Time,

        /// <summary>
        /// Typed Int here while the Command table's Id is BigInt, so readers of the view must use
        /// the view's type.
        /// </summary>
        [Column(SqlDbType.Int)]
        Id
    }
}
