/*
 * Lookup table for session review values; its TinyInt Id is what the nullable Session.ReviewStatus
 * column references.
 */
using System.Data;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("SessionReviewType")]
    [PrimaryConstraint(new[] { (int) SessionReviewType.Id })]
    public enum SessionReviewType
    {
        [Column(SqlDbType.TinyInt)]
        Id,
        [Column(SqlDbType.NVarChar, size: 50)]
        Name
    }
}
