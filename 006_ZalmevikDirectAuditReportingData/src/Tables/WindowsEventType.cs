/*
 * Lookup table for event kinds; its TinyInt Id matches the type of the WindowsEvent.Event foreign
 * key.
 */
using System.Data;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.ReportingDatabase.Tables {
    [Table("WindowsEventType")]
    [PrimaryConstraint(new[] { (int) WindowsEventType.Id })]
    public enum WindowsEventType
    {
        [Column(SqlDbType.TinyInt)]
        Id,
        [Column(SqlDbType.NVarChar, size: 50)]
        Name
    }
}
