using System;
using System.Data;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the AuditTrailEventParameterValues table.
    /// </summary>
    [Table("AuditTrailEventParameterValues")]
    [Index(3, 0, 1)]
    [PrimaryConstraint(0, 1, 2)]
    public enum AuditTrailEventParameterValues
    {
        /// <summary>
        /// Identifies the event in which the parameter has been recorded.
        /// </summary>
        [Column(SqlDbType.BigInt, false, false, typeof(AuditTrailEvent), (int)AuditTrailEvent.UniqueId)]
        EventInstanceId,

        /// <summary>
        /// The parameter position.
        /// </summary>
        [Column(SqlDbType.TinyInt, false)]
        ParameterPosition,

        /// <summary>
        /// The sequence order of the parameter values.
        /// </summary>
        [Column(SqlDbType.TinyInt, false)]
        SequenceNumber,

        /// <summary>
        /// Maximum size of the text value per segment, don't change it without changing sp_AppendParameterValue.
        /// </summary>
        [Column(SqlDbType.NVarChar, 1024, false)]
        TextValue
    }
}
