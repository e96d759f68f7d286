using System;
using System.Collections;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IUser.
    /// </summary>
    [ComVisible(true)]
    public interface IUser
    {
        IUserUnixProfiles UnixProfiles { get; }
        /// <summary>
        /// The int form is the COM-visible one; the long form accepts UIDs and primary groups
        /// beyond the int range.
        /// </summary>
        IUserUnixProfile AddUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IZone zone, int uid, string name, string shell, string homeDir, int primaryGroup);
        [ComVisible(false)]
        IUserUnixProfile AddUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IZone zone, long uid, string name, string shell, string homeDir, long primaryGroup);
        /// <summary>
        /// A user may hold several profiles in one zone; these members only act on the first one.
        /// </summary>
        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        IUserUnixProfile SetUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IZone zone, int uid, string name, string shell, string homeDir, int primaryGroup);
        [ComVisible(false)]
        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        IUserUnixProfile SetUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IZone zone, long uid, string name, string shell, string homeDir, long primaryGroup);
        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        void RemoveUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IZone zone);

        /// <summary>
        /// GetRoleAssignmentsFromDomain
        /// Retrieves Role Assignments from this user that are defined in the specified domain.
        /// The domain parameter accepts the NetBIOS name or DNS name of a domain.
        /// </summary>
        [ComVisible(false)]
        IRoleAssignments GetRoleAssignmentsFromDomain(string domain);

        /// <summary>
        /// Lets you retrieve all the role assignments from domains in a forest including the user's home domain
        /// or only those outside of it, for those domains with which the user's home domain has a transitive trust relationship.
        /// </summary>
        [ComVisible(false)]
        IEnumerable<IRoleAssignments> GetRoleAssignmentsFromForest(string forest);

        /// <summary>
        /// ID is globally unique within user forest.
        /// </summary>
        string ID { get; }

        /// <summary>
        /// ADsPath and AdsiInterface expose the underlying ADSI object for scripting.
        /// </summary>
        string ADsPath { get; }
        IADsUser AdsiInterface { get; }

        void Commit();
        /// <summary>
        /// add/remove unix profiles when deprovisioning
        /// </summary>
        void CommitWithoutCheck();
        void Refresh();
        [ComVisible(false)]
        System.DirectoryServices.DirectoryEntry GetDirectoryEntry();
    }
}
