/*
 * Maps the Groups table: a group's name, SID, domain controller and a BigInt USNChanged value.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("Groups")]
    [PrimaryConstraint(0)]
    [Index(1)]
    public enum Groups {
        /// <summary>
        /// GroupMembers.GroupId references this member as value 0.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        Id,
        
        [Column(SqlDbType.NVarChar, 511)]
        GroupName,
        
        [Column(SqlDbType.VarBinary, 85)]
        GroupSid,
        
        [Column(SqlDbType.NVarChar, 511)]
        DomainController,
        
        [Column(SqlDbType.BigInt, false)]
        USNChanged
    }
}
