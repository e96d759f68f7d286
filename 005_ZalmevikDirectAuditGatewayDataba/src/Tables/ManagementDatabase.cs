/*
 * Maps the ManagementDatabase table: a Guid, a server, a database and optional extra connection
 * parameters.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    /// <summary>
    /// Values 2 and 3 are Server and Database, so this constraint covers that pair.
    /// </summary>
    [UniqueConstraint(2, 3)]
    [PrimaryConstraint(0)]
    [Table("ManagementDatabase")]
    public enum ManagementDatabase {
        [Column(SqlDbType.Int, false, true)]
        Id,
        
        [Column(SqlDbType.UniqueIdentifier)]
        Guid,
        
        [Column(SqlDbType.NVarChar, 255)]
        Server,
        
        [Column(SqlDbType.NVarChar, 255)]
        Database,
        
        [Column(SqlDbType.NVarChar, 1024, true)]
        AdditionalConnectionParameters
    }
}
