using System.Data.SqlTypes;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table AuditEventStrings.
    /// </summary>
    [Table("AuditEventStrings")]
    [PrimaryConstraint(0)]
    public enum AuditEventStrings
    {
        /// <summary>
        /// Unique id of the new event.
        /// </summary>
        [Column(SqlDbType.BigInt, false, false, typeof(BaseAuditTrailEvent), (int)BaseAuditTrailEvent.Id)]
        Id,

        /// <summary>
        /// Inidicates the locale for the format string.
        /// </summary>
        [Column(SqlDbType.Int)]
        LocaleID,

        /// <summary>
        /// Maximum size in chars for the format string, don't change it without changing the definition of
        /// sp_AddConsolidatedAuditTrailEvent.
        /// </summary>
        [Column(SqlDbType.NVarChar, 2048)]
        FormatString,

        /// <summary>
        /// Maximum length of the short description returned by GetAuditJobDescription.
        /// </summary>
        [Column(SqlDbType.NVarChar, 511, true)]
        ShortDescription
    }
}
