/*
 * Maps the License table, a single key column of up to 50 characters.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [PrimaryConstraint(0)]
    [Table("License")]
    public enum License {
        [Column(SqlDbType.NVarChar, 50)]
        LicenseKey
    }
}
