using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table BaseAuditEventGroup.
    /// </summary>
    [Table("BaseAuditEventGroup")]
    [PrimaryConstraint(0)]
    public enum BaseAuditEventGroup : int
    {
        /// <summary>
        /// Unique identifier of the event group row.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// Specify the name of the event group.
        /// </summary>
        [Column(SqlDbType.NVarChar, 256, false)]
        EventGroup,

        /// <summary>
        /// Specifies the event group description.
        /// </summary>
        [Column(SqlDbType.NVarChar, -1, false)]
        EventGroupDescription,

        /// <summary>
        /// Category name.
        /// </summary>
        [Column(SqlDbType.NVarChar, 511, false, false)]
        Category,

        /// <summary>
        /// The event ID.
        /// </summary>
        [Column(SqlDbType.Int, false)]
        EventID,

        /// <summary>
        /// Defines an additional set of properties for the base event eg. warning, error.
        /// </summary>
        [Column(SqlDbType.SmallInt, true)]
        Level,

        /// <summary>
        /// Defines if the user has a role assigned.
        /// </summary>
        [Column(SqlDbType.Bit, false)]
        HasRole,

        /// <summary>
        /// Has no nullability flag, unlike its neighbours, so it takes the attribute's default; the
        /// locale applies to the group text.
        /// </summary>
        [Column(SqlDbType.Int)]
        LocaleID,

        /// <summary>
        /// Defines if the user group should be visable.
        /// </summary>
        [Column(SqlDbType.Bit, false)]
        Visible,

        /// <summary>
        /// Defines the audit event type for generic events.
        /// </summary>
        [Column(SqlDbType.SmallInt, false)]
        AuditEventType
    }
}
