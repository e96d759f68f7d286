using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Contains the description for the table DeskTopInfo.
    /// </summary>
    [Table("DesktopInfo")]
    [PrimaryConstraint(0)]
    [UniqueConstraint(1)]
    public enum DeskTopInfo
    {
        /// <summary>
        /// Internal id of the table.
        /// </summary>
        [Column(SqlDbType.BigInt, false, true)]
        DesktopId,

        /// <summary>
        /// Stores the desktop GUID to be used for the FindQuickLaunch call.
        /// </summary>
        [Column(SqlDbType.UniqueIdentifier, false, false)]
        DesktopGuid,

        /// <summary>
        /// Defines the name of the desktop.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255, false)]
        DesktopName,

        /// <summary>
        /// Specifies the role name that's being defined.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255, true)]
        RoleUsed
    }

}
