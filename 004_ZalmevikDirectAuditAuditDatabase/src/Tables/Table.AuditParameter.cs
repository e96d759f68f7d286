using System;
using System.Data.SqlTypes;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table AuditParameter.
    /// </summary>
    [Table("AuditParameter")]
    [PrimaryConstraint(0, 1, 2)]
    [Index(0, 1)]
    public enum AuditParameter
    {
        /// <summary>
        /// Unique identifier of the new audit event.
        /// </summary>
        [Column(SqlDbType.BigInt, false, false, typeof(BaseAuditTrailEvent), (int)BaseAuditTrailEvent.Id)]
        AuditEventID,

        /// <summary>
        /// The position of the parameter in the format string returned by GetConsolidatedEventDefinition.
        /// </summary>
        [Column(SqlDbType.SmallInt)]
        Parameter,

        /// <summary>
        /// Part of no key; the primary key spans AuditEventID, Parameter and ParameterType, so one
        /// position may hold several types for the same event.
        /// </summary>
        [Column(SqlDbType.SmallInt)]
        ParameterType,

        /// <summary>
        /// Maximum size of the parameter description. No notion of this elsewhere in dbo !.
        /// </summary>
        [Column(SqlDbType.NVarChar, 1024, true)]
        Description,

        /// <summary>
        /// Maximum size of the parameter name. No notion of this elsewhere in dbo !. included just to parametrize
        /// SearchAuditTrailEvents.
        /// </summary>
        [Column(SqlDbType.NVarChar, 511, true)]
        Name
    }
}
