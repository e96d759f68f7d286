/*
 * Lookup table for session types; its TinyInt Id matches the type of the Session.Type foreign key.
 */
using System.Data;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables
{
    [Table("SessionType")]
    [PrimaryConstraint(new[] { (int) SessionType.Id })]
    public enum SessionType
    {
        [Column(SqlDbType.TinyInt)]
        Id,
        [Column(SqlDbType.NVarChar, size: 50)]
        Name
    }
}
