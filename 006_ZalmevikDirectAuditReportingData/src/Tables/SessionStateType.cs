/*
 * Lookup table for session states; Id is SmallInt so that it matches the Session.State foreign key
 * that references it.
 */
using System.Data;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("SessionStateType")]
    [PrimaryConstraint(new[] { (int) SessionStateType.Id })]
    public enum SessionStateType
    {
        [Column(SqlDbType.SmallInt)]
        Id,
        [Column(SqlDbType.NVarChar, size: 50)]
        Name
    }
}
