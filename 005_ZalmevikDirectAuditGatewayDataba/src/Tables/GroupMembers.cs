/*
 * Maps the GroupMembers table, which lists user names under a group.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.Tables {
    using System.Data;
    using System.Data.SqlTypes;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    
    
    [Table("GroupMembers")]
    [PrimaryConstraint(0)]
    public enum GroupMembers {
        [Column(SqlDbType.BigInt, false, true)]
        Id,
        
        /// <summary>
        /// The 0 is Groups.Id, a BigInt like this column.
        /// </summary>
        [Column(SqlDbType.BigInt, false, false, typeof(Groups), 0)]
        GroupId,
        
        [Column(SqlDbType.NVarChar, 511, false)]
        UserName
    }
}
