using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Interface;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// An Active Directory group with its UNIX profiles and role assignments.
    /// </summary>
    [ComVisible(true)]
    public interface IGroup
    {
        IGroupUnixProfiles UnixProfiles { get; }
        /// <summary>
        /// Zone is marshalled as IDispatch so COM clients can pass a zone object. The gid is a long
        /// here, wider than the int GID of the profile.
        /// </summary>
        IGroupUnixProfile AddUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IZone zone, long gid, string name);
        IGroupUnixProfile SetGroupUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IZone zone, long gid, string name);
        void RemoveGroupUnixProfile([MarshalAs(UnmanagedType.IDispatch)] IZone zone);
        string ID { get; }
        string ADsPath { get; }
        IADsGroup AdsiInterface { get; }
        void Commit();
        /// <summary>
        /// The commit counterpart to Commit that carries no check; its name is the only contrast
        /// between the two.
        /// </summary>
        void CommitWithoutCheck();
        void Refresh();
        [ComVisible(false)]
        DirectoryEntry GetDirectoryEntry();
        IRoleAssignments GetAccessGroups();
        /// <summary>
        /// The domain- and forest-scoped lookups are hidden from COM, and only GetAccessGroups is
        /// reachable there.
        /// </summary>
        [ComVisible(false)]
        IRoleAssignments GetRoleAssignmentsFromDomain(string domain);
        [ComVisible(false)]
        IEnumerable<IRoleAssignments> GetRoleAssignmentsFromForest(string forest);
    }
}
