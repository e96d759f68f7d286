using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A read-only view of a role assignment that applies here because it was inherited from
    /// another zone or computer.
    /// </summary>
    [ComVisible(true)]
    public interface IInheritedRoleAsg
    {
        /// <summary>
        /// Returns the IRole object.
        /// </summary>
        IRole Role { get; }
        /// <summary>
        /// True when the role the assignment points to no longer exists.
        /// </summary>
        bool IsRoleOrphaned { get; }

        /// <summary>
        /// Returns the DateTime object specifying when the role is valid.
        /// </summary>
        DateTime StartTime { get; }

        /// <summary>
        /// Returns the DateTime object specifying when the role is not valid.
        /// </summary>
        DateTime EndTime { get; }

        /// <summary>
        /// Returns the IRoleAssignment object specifying where this inherited assignment is from.
        /// </summary>
        IRoleAssignment Source { get; }

        string TrusteeDn { get; }
        /// <summary>
        /// True when the trustee DN no longer resolves to a directory object.
        /// </summary>
        bool IsTrusteeOrphaned { get; }

        /// <summary>
        /// Returns the DirectoryEntry object specifying where this inherited assignment is from.
        /// </summary>
        [ComVisible(false)]
        DirectoryEntry GetTrustee();
    }
}
