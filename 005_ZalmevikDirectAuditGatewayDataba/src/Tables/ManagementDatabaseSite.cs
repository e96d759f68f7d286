/*
 * Maps the ManagementDatabaseSite table: site names keyed by Name, each with an Int type.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("ManagementDatabaseSite")]
    [PrimaryConstraint(0)]
    public enum ManagementDatabaseSite {
        [Column(SqlDbType.NVarChar, 255)]
        Name,
        
        [Column(SqlDbType.Int)]
        Type
    }
}
