using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IRoleAssignment.
    /// </summary>
    [ComVisible(true)]
    public interface IRoleAssignment
    {
        /// <summary>
        /// Returns IP/hostname of the preferred server or null if default server is to be used
        /// </summary>
        string PreferredServer { get; }

        /// <summary>
        /// Returns role associated with this role assignment
        /// </summary>
        IRole Role { get; set; }
        /// <summary>
        /// True when the referenced role no longer exists.
        /// </summary>
        bool IsRoleOrphaned { get; }
        

        /// <summary>
        /// Returns account (user or group) assigned to the role
        /// </summary>
        string TrusteeDn { get; set; }
        /// <summary>
        /// True when the trustee DN no longer resolves to a directory object.
        /// </summary>
        bool IsTrusteeOrphaned { get; }

        /// <summary>
        /// Sets local account. can only be one of 0, LOCAL_GROUP_ALL_USERS or LOCAL_GROUP_ALL_LOCAL_USERS
        /// </summary>
        string LocalTrustee { get; set; }

        /// <summary>
        /// Type of the role assignment. can only be one of
        /// TrusteeType.DEFAULT_TRUSTEE - for role assignments that looks up the trustee in AD
        /// TrusteeType.LOCAL_USER_OR_GROUP  - for role assignments to local user or group
        /// TrusteeType.NES_DEFAULT_GROUPS  - obsolete. do not use
        /// </summary>
        TrusteeType TrusteeType { get; set; }

        /// <summary>
        /// Uniquely identifies the role assignment
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Returns the DirectoryEntry object specifying where this inherited assignment is from.
        /// </summary>
        [ComVisible(false)]
        DirectoryEntry GetTrustee();
        /// <summary>
        /// Returns the DateTime object specifying when the role is valid.
        /// </summary>
        DateTime StartTime { get; set; }
        /// <summary>
        /// Returns the DateTime object specifying when the role is not valid.
        /// </summary>
        DateTime EndTime { get; set; }

        /// <summary>
        /// delete role assignment from Active Directory
        /// </summary>
        void Delete();

        /// <summary>
        /// persist role assignment to Active Directory
        /// </summary>
        void Commit();

        /// <summary>
        /// With checkForDuplicates false, an equal existing assignment is not looked for before
        /// saving.
        /// </summary>
        void Commit(Boolean checkForDuplicates);

        /// <summary>
        /// Checks the assignment before Commit.
        /// </summary>
        void Validate();
    }

    /// <summary>
    /// Summary description for IRoleAssignments.
    /// </summary>
    [ComVisible(true)]
    public interface IRoleAssignments
    {
        /// <summary>
        /// Enumerated through a plain IEnumerator so COM clients can iterate the collection.
        /// </summary>
        System.Collections.IEnumerator GetEnumerator();
    }
}
