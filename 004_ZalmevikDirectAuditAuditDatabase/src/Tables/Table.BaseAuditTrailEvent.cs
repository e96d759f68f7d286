using System;
using System.Data.SqlTypes;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table BaseAuditTrailEvent.
    /// </summary>
    [Table("BaseAuditTrailEvent")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1, 2)]
    public enum BaseAuditTrailEvent : int
    {
        /// <summary>
        /// Unique identifier of the event row.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,

        /// <summary>
        /// Category identifier.
        /// </summary>
        [Column(SqlDbType.Int, false, false, typeof(AuditTrailCategory), (int)AuditTrailCategory.UniqueID)]
        CategoryID,
        
        /// <summary>
        /// The event ID.
        /// </summary>
        [Column(SqlDbType.Int)]
        EventID,

        /// <summary>
        /// Defines an additional set of properties for the event eg. warning, error.
        /// </summary>
        [Column(SqlDbType.SmallInt)]
        Level,
        
        /// <summary>
        /// Number of parameter required for the event.
        /// </summary>
        [Column(SqlDbType.SmallInt)]
        ParameterCount,
        
        /// <summary>
        /// Name of event in format "category/eventname" where spaces are replaced by underscores.
        /// </summary>
        [Column(SqlDbType.NVarChar, 1024, false)]
        EventName,

        /// <summary>
        /// The result parameter.
        /// </summary>
        [Column(SqlDbType.SmallInt, false)]
        Result,

        /// <summary>
        /// Not nullable; together with Result and HasRole every event row must supply it.
        /// </summary>
        [Column(SqlDbType.SmallInt, false)]
        Type,

        /// <summary>
        /// Not nullable bit; the unique constraint covers only CategoryID and EventID, not this
        /// flag.
        /// </summary>
        [Column(SqlDbType.Bit, false)]
        HasRole
    }
}
