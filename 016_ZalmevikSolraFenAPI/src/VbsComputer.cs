/*
 * Wraps a computer object for COM callers, forwarding each property and method either to the
 * wrapped IComputer or to an IHierarchicalZoneComputer held beside it. Objects returned by either
 * interface are wrapped in the matching Vbs type, and the shared VbsCims instance is passed into
 * each wrapper. A null result is returned as null rather than wrapped. Both references are fixed
 * at construction. When the second one is null, each member that first calls AssertMachZone throws
 * InvalidOperationException before touching it. Setters write straight to the wrapped objects, and
 * Commit, Refresh and Delete are passed through unchanged.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.API.Import;

using Zalmevik.SolraFen.Interface;
namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Programmatic representation of a computer in any forest.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class VbsComputer
    {
        /// <summary>
        /// Shared context handed to every wrapper this class creates; it is only stored and passed
        /// on, never read for its own sake here.
        /// </summary>
        private readonly VbsCims m_cims;
        /// <summary>
        /// Target of the general computer members: Zone, the server flags, the read-only paths and
        /// names, Commit, Refresh and Delete.
        /// </summary>
        private readonly IComputer m_mach;
        /// <summary>
        /// Zone-specific view of the computer, or null. Every member guarded by AssertMachZone
        /// requires it to be non-null.
        /// </summary>
        private readonly IHierarchicalZoneComputer m_mz;

        /// <summary>
        /// Derives the zone-specific view with an as cast, so a computer object that does not
        /// implement IHierarchicalZoneComputer gets a null m_mz instead of an exception. The
        /// VbsComputers enumerator builds its wrappers through this constructor.
        /// </summary>
        internal VbsComputer(VbsCims cims, IComputer mach)
        {
            m_cims = cims;
            m_mach = mach;
            m_mz = mach as IHierarchicalZoneComputer;
        }

        /// <summary>
        /// Stores mz exactly as given. Nothing here checks that mz is non-null or that it refers to
        /// the same computer as mach.
        /// </summary>
        internal VbsComputer(VbsCims cims, IComputer mach, IHierarchicalZoneComputer mz)
        {
            m_cims = cims;
            m_mach = mach;
            m_mz = mz;
        }

        /// <summary>
        /// The internal accessors return the stored references unchanged, which lets code in this
        /// assembly reach the wrapped objects behind a VbsComputer.
        /// </summary>
        internal VbsCims Cims
        {
            get { return m_cims; }
        }

        internal IComputer Computer
        {
            get { return m_mach; }
        }

        internal IHierarchicalZoneComputer Mz
        {
            get { return m_mz; }
        }

        /// <summary>
        /// Called first by every member after the IHierarchicalZoneComputer marker below. It turns
        /// a missing zone-specific view into an InvalidOperationException with a readable message,
        /// instead of a NullReferenceException on m_mz.
        /// </summary>
        void AssertMachZone()
        {
            if (m_mz == null)
            {
                throw new InvalidOperationException("This computer is not in a hierarchical zone, this operation is not supported.");
            }
        }

        /// <summary>
        /// IComputer.Zone
        /// </summary>
        public VbsZone Zone
        {
            get
            {
                // A new VbsZone is built on every read, so two reads return distinct wrapper
                // objects even for the same zone. A null zone passes through unwrapped.
                IZone z = m_mach.Zone;
                return z != null ? new VbsZone(m_cims, z) : null;
            }
            set
            {
                VbsZone z = value;
                // Null is rejected with ArgumentException, so this property cannot be used to
                // clear the computer's zone.
                if (z == null)
                {
                    throw new System.ArgumentException("Zone object is expected.", "Zone");
                }
                // Only the inner zone object is assigned to the computer; the VbsZone wrapper
                // itself is not kept.
                m_mach.Zone = z.Zone;
            }
        }

        /// <summary>
        /// IComputer.AdsiInterface
        /// </summary>
        public IADs AdsiInterface
        {
            // Returns the ADSI object as it is, with no Vbs wrapper, because IADs is already a COM
            // interface.
            get { return m_mach.AdsiInterface; }
        }

        /// <summary>
        /// IComputer.TomcatEnabled
        /// </summary>
        public bool TomcatEnabled
        {
            // Each of the four server flags reads and writes the wrapped computer directly.
            // Nothing is cached here, so a read after a write returns whatever IComputer reports.
            get { return m_mach.TomcatEnabled; }
            set { m_mach.TomcatEnabled = value; }
        }

        /// <summary>
        /// IComputer.JBossEnabled
        /// </summary>
        public bool JBossEnabled
        {
            get { return m_mach.JBossEnabled; }
            set { m_mach.JBossEnabled = value; }
        }

        /// <summary>
        /// IComputer.WebLogicEnabled
        /// </summary>
        public bool WebLogicEnabled
        {
            get { return m_mach.WebLogicEnabled; }
            set { m_mach.WebLogicEnabled = value; }
        }

        /// <summary>
        /// IComputer.WebSphereEnabled
        /// </summary>
        public bool WebSphereEnabled
        {
            get { return m_mach.WebSphereEnabled; }
            set { m_mach.WebSphereEnabled = value; }
        }

        /// <summary>
        /// IComputer.SchemaVersion
        /// </summary>
        public int SchemaVersion
        {
            // The properties from here to the methods are read-only pass-throughs; none of them
            // can be set through this wrapper.
            get { return m_mach.SchemaVersion; }
        }

        /// <summary>
        /// IComputer.AgentVersion
        /// </summary>
        public string AgentVersion
        {
            get { return m_mach.AgentVersion; }
        }

        /// <summary>
        /// IComputer.ADsPath
        /// </summary>
        public string ADsPath
        {
            get { return m_mach.ADsPath; }
        }

        /// <summary>
        /// IComputer.ProfileADsPath
        /// </summary>
        public string ProfileADsPath
        {
            get { return m_mach.ProfileADsPath; }
        }

        /// <summary>
        /// IComputer.Name
        /// </summary>
        public string Name
        {
            get { return m_mach.Name; }
        }

        /// <summary>
        /// IComputer.CanonicalName
        /// </summary>
        public string CanonicalName
        {
            get { return m_mach.CanonicalName; }
        }

        /// <summary>
        /// IComputer.IsReadable
        /// </summary>
        public bool IsReadable
        {
            get { return m_mach.IsReadable; }
        }

        /// <summary>
        /// IComputer.IsWritable
        /// </summary>
        public bool IsWritable
        {
            get { return m_mach.IsWritable; }
        }

        /// <summary>
        /// IComputer.IsOrphan
        /// </summary>
        public bool IsOrphan
        {
            get { return m_mach.IsOrphan; }
        }

        // Methods.

        /// <summary>
        /// IComputer.Commit
        /// </summary>
        public void Commit()
        {
            // This wrapper holds no copies of the computer's data, so Commit, Refresh and Delete
            // need no local bookkeeping around the forwarded call.
            m_mach.Commit();
        }

        /// <summary>
        /// IComputer.Refresh
        /// </summary>
        public void Refresh()
        {
            m_mach.Refresh();
        }

        /// <summary>
        /// IComputer.Delete
        /// </summary>
        public void Delete()
        {
            m_mach.Delete();
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetImportPendingUsers
        /// </summary>
        public VbsUserInfos GetImportPendingUsers()
        {
            // The import-pending calls go straight to m_mz. Their info wrappers take the
            // underlying object first and the context second, which is the reverse of the profile
            // and role wrappers further down.
            IUserInfos infos = m_mz.GetImportPendingUsers();
            return infos != null ? new VbsUserInfos(infos, m_cims) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.CreateImportPendingUser
        /// </summary>
        public VbsUserInfo CreateImportPendingUser(String source, DateTime timestamp)
        {
            // source and timestamp are handed over unchanged; a null result comes back as null.
            IUserInfo info = m_mz.CreateImportPendingUser(source, timestamp);
            return info != null ? new VbsUserInfo(info, m_cims) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetPendingUserID
        /// </summary>
        public String GetPendingUserID(String unixName)
        {
            // The ID string is returned unchanged, with no wrapper.
            return m_mz.GetPendingUserID(unixName);
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetImportPendingUser
        /// </summary>
        public VbsUserInfo GetImportPendingUser(String id, bool storePendingAD, String storePendingFilePath)
        {
            // storePendingAD and storePendingFilePath are forwarded exactly as given; this layer
            // does not inspect them.
            IUserInfo info = m_mz.GetImportPendingUser(id, storePendingAD, storePendingFilePath);
            return info != null ? new VbsUserInfo(info, m_cims) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetImportPendingGroups
        /// </summary>
        public VbsGroupInfos GetImportPendingGroups()
        {
            // The group import-pending members mirror the user ones, with the same wrapper
            // argument order and the same null pass-through.
            IGroupInfos infos = m_mz.GetImportPendingGroups();
            return infos != null ? new VbsGroupInfos(infos, m_cims) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.CreateImportPendingGroup
        /// </summary>
        public VbsGroupInfo CreateImportPendingGroup(String source, DateTime timestamp)
        {
            IGroupInfo info = m_mz.CreateImportPendingGroup(source, timestamp);
            return info != null ? new VbsGroupInfo(info, m_cims) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetPendingGroupID
        /// </summary>
        public String GetPendingGroupID(String unixName)
        {
            return m_mz.GetPendingGroupID(unixName);
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetImportPendingGroup
        /// </summary>
        public VbsGroupInfo GetImportPendingGroup(String id, bool storePendingAD, String storePendingFilePath)
        {
            IGroupInfo group = m_mz.GetImportPendingGroup(id, storePendingAD, storePendingFilePath);
            return group != null ? new VbsGroupInfo(group, m_cims) : null;
        }

        // From IHierarchicalZoneComputer:

        /// <summary>
        /// IHierarchicalZoneComputer.IsOrphanZone
        /// </summary>
        public bool IsOrphanZone
        {
            // Like every member from here to the end of the class, this checks for the
            // zone-specific view before reading it.
            get { AssertMachZone(); return m_mz.IsOrphanZone; }
        }

        /// <summary>
        /// IHierarchicalZoneComputer.ComputerZoneADsPath
        /// </summary>
        public string ComputerZoneADsPath
        {
            get { AssertMachZone(); return m_mz.ComputerZoneADsPath; }
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddUserPartialProfile
        /// </summary>
        public VbsUserProfile AddUserPartialProfile(IADsUser user)
        {
            // The underlying AddUserPartialProfile has an IADsUser overload and a string overload.
            // This method and AddUserPartialProfileByUserDn give them distinct names, so each
            // stays reachable from COM, where overloaded .NET methods appear under decorated
            // names.
            AssertMachZone();
            IHierarchicalUser p = m_mz.AddUserPartialProfile(user);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddUserPartialProfile
        /// </summary>
        public VbsUserProfile AddUserPartialProfileByUserDn(String user)
        {
            AssertMachZone();
            // Passing user as a string selects the string overload of AddUserPartialProfile.
            IHierarchicalUser p = m_mz.AddUserPartialProfile(user);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddLocalUserPartialProfile
        /// </summary>
        public VbsUserProfile AddLocalUserPartialProfile(System.String userName)
        {
            AssertMachZone();
            // Takes a local account name rather than a directory object or a DN.
            IHierarchicalUser p = m_mz.AddLocalUserPartialProfile(userName);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetPrimaryUser
        /// </summary>
        public VbsUserProfile GetPrimaryUser(IADsUser user)
        {
            AssertMachZone();
            // GetPrimaryUser and GetPrimaryUserByUserDn differ only in which underlying overload
            // they select.
            IHierarchicalUser p = m_mz.GetPrimaryUser(user);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetPrimaryUserByUserDn
        /// </summary>
        public VbsUserProfile GetPrimaryUserByUserDn(String user)
        {
            AssertMachZone();
            IHierarchicalUser p = m_mz.GetPrimaryUser(user);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetSecondaryUsers
        /// </summary>
        public VbsUserProfiles GetSecondaryUsers(IADsUser user)
        {
            AssertMachZone();
            // A null collection from m_mz is returned as null, not as an empty VbsUserProfiles, so
            // callers must test for null before enumerating.
            IUserUnixProfiles p = m_mz.GetSecondaryUsers(user);
            return p != null ? new VbsUserProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetSecondaryUsersByUserDn
        /// </summary>
        public VbsUserProfiles GetSecondaryUsersByUserDn(String user)
        {
            AssertMachZone();
            IUserUnixProfiles p = m_mz.GetSecondaryUsers(user);
            return p != null ? new VbsUserProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserProfiles
        /// </summary>
        public VbsUserProfiles GetUserProfiles(IADsUser user)
        {
            AssertMachZone();
            // The same pair pattern as the secondary-user lookups: one method takes a directory
            // object and one takes a DN string.
            IUserUnixProfiles p = m_mz.GetUserProfiles(user);
            return p != null ? new VbsUserProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserProfilesByUserDn
        /// </summary>
        public VbsUserProfiles GetUserProfilesByUserDn(String user)
        {
            AssertMachZone();
            IUserUnixProfiles p = m_mz.GetUserProfiles(user);
            return p != null ? new VbsUserProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserRoleAssignments
        /// </summary>
        public VbsRoleAssignments GetUserRoleAssignments()
        {
            AssertMachZone();
            IRoleAssignments p = m_mz.GetUserRoleAssignments();
            return p != null ? new VbsRoleAssignments(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserRoleAssignments
        /// </summary>
        public VbsRoleAssignments GetUserRoleAssignments(Object user)
        {
            // AssertMachZone runs before the argument check. On a computer without the
            // zone-specific view, a bad user therefore still produces InvalidOperationException
            // rather than ArgumentException.
            AssertMachZone();
            // user is typed Object, so this cast is the only type check. Null, or any value that
            // is not a VbsUser, throws ArgumentException naming the user parameter. A VbsUser is
            // unwrapped to its User before the call.
            VbsUser u = user as VbsUser;
            if (u == null)
            {
                throw new System.ArgumentException("User object is expected.", "user");
            }
            IRoleAssignments p = m_mz.GetUserRoleAssignments(u.User);
            return p != null ? new VbsRoleAssignments(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserRoleAssignmentsByUserDn
        /// </summary>
        public VbsRoleAssignments GetUserRoleAssignmentsByUserDn(String user)
        {
            AssertMachZone();
            // The DN string selects the string overload of GetUserRoleAssignments and is not
            // validated here.
            IRoleAssignments p = m_mz.GetUserRoleAssignments(user);
            return p != null ? new VbsRoleAssignments(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddGroupPartialProfile
        /// </summary>
        public VbsGroupProfile AddGroupPartialProfile(IADsGroup group)
        {
            // The group partial profiles follow the user pattern: one method takes a directory
            // group, one a group DN, and one a local group name.
            AssertMachZone();
            IHierarchicalGroup p = m_mz.AddGroupPartialProfile(group);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddGroupPartialProfileByGroupDn
        /// </summary>
        public VbsGroupProfile AddGroupPartialProfileByGroupDn(String group)
        {
            AssertMachZone();
            IHierarchicalGroup p = m_mz.AddGroupPartialProfile(group);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddLocalGroupPartialProfile
        /// </summary>
        public VbsGroupProfile AddLocalGroupPartialProfile(String groupName)
        {
            AssertMachZone();
            IHierarchicalGroup p = m_mz.AddLocalGroupPartialProfile(groupName);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddAccessGroup
        /// </summary>
        public VbsMzRoleAssignment AddAccessGroup(IADsGroup group)
        {
            AssertMachZone();
            // Returns VbsMzRoleAssignment, not the VbsRoleAssignment type that the role-assignment
            // lookups below return.
            IMzRoleAssignment ra = m_mz.AddAccessGroup(group);
            return ra != null ? new VbsMzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddAccessGroupByGroupDn
        /// </summary>
        public VbsMzRoleAssignment AddAccessGroupByGroupDn(String group)
        {
            AssertMachZone();
            IMzRoleAssignment ra = m_mz.AddAccessGroup(group);
            return ra != null ? new VbsMzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetAccessGroup
        /// </summary>
        public VbsMzRoleAssignment GetAccessGroup(Object role, IADsGroup group)
        {
            AssertMachZone();
            // role must be a VbsRole, and its inner Role is what reaches m_mz. group is an
            // IADsGroup passed through untouched.
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new System.ArgumentException("Role object is expected.", "role");
            }
            IMzRoleAssignment ra = m_mz.GetAccessGroup(vbsRole.Role, group);
            return ra != null ? new VbsMzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetAccessGroupByGroupDn
        /// </summary>
        public VbsMzRoleAssignment GetAccessGroupByGroupDn(Object role, String group)
        {
            AssertMachZone();
            // Same role check as GetAccessGroup; only the group is given as a DN string instead of
            // an IADsGroup.
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new System.ArgumentException("Role object is expected.", "role");
            }
            IMzRoleAssignment ra = m_mz.GetAccessGroup(vbsRole.Role, group);
            return ra != null ? new VbsMzRoleAssignment(m_cims, ra) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetAccessGroups
        /// </summary>
        public VbsRoleAssignments GetAccessGroups()
        {
            AssertMachZone();
            // GetAccessGroups and GetRoleAssignments both wrap IRoleAssignments in the same
            // VbsRoleAssignments type; only the underlying call differs.
            IRoleAssignments p = m_mz.GetAccessGroups();
            return p != null ? new VbsRoleAssignments(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetRoleAssignments
        /// </summary>
        public VbsRoleAssignments GetRoleAssignments()
        {
            AssertMachZone();
            IRoleAssignments p = m_mz.GetRoleAssignments();
            return p != null ? new VbsRoleAssignments(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetRoleAssignmentById
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentById(String id)
        {
            AssertMachZone();
            // The Guid constructor throws FormatException for a malformed string and
            // ArgumentNullException for null, both before m_mz is called. It accepts 32 hex digits
            // with or without hyphens, braces or parentheses.
            Guid g = new Guid(id);
            IRoleAssignment p = m_mz.GetRoleAssignmentById(g);
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetRoleAssignment
        /// </summary>
        public VbsRoleAssignment GetRoleAssignment(Object role, String dn)
        {
            AssertMachZone();
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new System.ArgumentException("Role object is expected.", "role");
            }
            // dn is forwarded unchanged alongside the unwrapped role.
            IRoleAssignment p = m_mz.GetRoleAssignment(vbsRole.Role, dn);
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }


        /// <summary>
        /// IHierarchicalZoneComputer.GetRoleAssignmentToAllUnixUsers
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentToAllUnixUsers(Object role)
        {
            AssertMachZone();
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new System.ArgumentException("Role object is expected.", "role");
            }
            // Same role check as GetRoleAssignment, but no DN is involved; the assignment is
            // looked up by role alone.
            IRoleAssignment p = m_mz.GetRoleAssignmentToAllUnixUsers(vbsRole.Role);
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetRoleAssignmentToAllADUsers
        /// </summary>
        public VbsRoleAssignment GetRoleAssignmentToAllADUsers(Object role)
        {
            AssertMachZone();
            VbsRole vbsRole = role as VbsRole;
            if (vbsRole == null)
            {
                throw new System.ArgumentException("Role object is expected.", "role");
            }
            IRoleAssignment p = m_mz.GetRoleAssignmentToAllADUsers(vbsRole.Role);
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.AddRoleAssignment
        /// </summary>
        public VbsRoleAssignment AddRoleAssignment()
        {
            AssertMachZone();
            // The new assignment from m_mz is wrapped as it is; this method does nothing further
            // with it.
            IRoleAssignment p = m_mz.AddRoleAssignment();
            return p != null ? new VbsRoleAssignment(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.DeleteAllProfiles
        /// </summary>
        public void DeleteAllProfiles()
        {
            AssertMachZone();
            // DeleteAllProfiles and DeleteZone are forwarded after the guard. This wrapper keeps
            // both of its references afterward.
            m_mz.DeleteAllProfiles();
        }

        /// <summary>
        /// IHierarchicalZoneComputer.DeleteZone
        /// </summary>
        public void DeleteZone()
        {
            AssertMachZone();
            m_mz.DeleteZone();
        }

        /// <summary>
        /// IHierarchicalZoneComputer.UserShell
        /// </summary>
        public string UserShell
        {
            get
            {
                // The getter and setter each run the guard, so neither can reach m_mz while it is
                // null.
                AssertMachZone();
                return m_mz.UserShell;
            }
            set
            {
                AssertMachZone();
                m_mz.UserShell = value;
            }
        }

        /// <summary>
        /// IHierarchicalZoneComputer.UserHomeDirectory
        /// </summary>
        public string UserHomeDirectory
        {
            get
            {
                AssertMachZone();
                return m_mz.UserHomeDirectory;
            }

            set
            {
                AssertMachZone();
                m_mz.UserHomeDirectory = value;
            }
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetNssVariables
        /// </summary>
        public IEnumerable GetNssVariables()
        {
            AssertMachZone();
            // The enumerable is returned unwrapped, so its items are whatever m_mz yields, not Vbs
            // types.
            return m_mz.GetNssVariables();
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetNssVariable
        /// </summary>
        public string GetNssVariable(string name)
        {
            AssertMachZone();
            return m_mz.GetNssVariable(name);
        }

        /// <summary>
        /// IHierarchicalZoneComputer.SetNssVariable
        /// </summary>
        public void SetNssVariable(string name, string value)
        {
            AssertMachZone();
            // name and value go to m_mz without any check in this layer.
            m_mz.SetNssVariable(name, value);
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserUnixProfiles
        /// </summary>
        public VbsUserProfiles GetUserUnixProfiles()
        {
            AssertMachZone();
            // Here VbsUserProfiles is built from IComputerUserUnixProfiles, whereas
            // GetUserProfiles above builds it from IUserUnixProfiles.
            IComputerUserUnixProfiles p = m_mz.GetUserUnixProfiles();
            return p != null ? new VbsUserProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserUnixProfile
        /// </summary>
        public VbsUserProfile GetUserUnixProfile(Object user)
        {
            AssertMachZone();
            // Same Object-typed check as GetUserRoleAssignments: anything other than a VbsUser
            // throws ArgumentException.
            VbsUser vbsUser = user as VbsUser;
            if (vbsUser == null)
            {
                throw new System.ArgumentException("User object is expected.", "user");
            }
            IHierarchicalUser p = m_mz.GetUserUnixProfile(vbsUser.User);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.UserUnixProfileExists
        /// </summary>
        public bool UserUnixProfileExists(Object user)
        {
            AssertMachZone();
            VbsUser vbsUser = user as VbsUser;
            if (vbsUser == null)
            {
                throw new System.ArgumentException("User object is expected.", "user");
            }
            // Returns the underlying answer directly; the guard and the cast are the only added
            // behaviour.
            return m_mz.UserUnixProfileExists(vbsUser.User);
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserUnixProfileByUid
        /// </summary>
        public VbsUserProfile GetUserUnixProfileByUid(int uid)
        {
            AssertMachZone();
            // uid is passed as an int with no range check here; a null result means m_mz found no
            // profile to return.
            IHierarchicalUser p = m_mz.GetUserUnixProfileByUid(uid);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserUnixProfileByName
        /// </summary>
        public VbsUserProfile GetUserUnixProfileByName(String name)
        {
            AssertMachZone();
            IHierarchicalUser p = m_mz.GetUserUnixProfileByName(name);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetUserUnixProfileByDN
        /// </summary>
        public VbsUserProfile GetUserUnixProfileByDN(String dn)
        {
            AssertMachZone();
            IHierarchicalUser p = m_mz.GetUserUnixProfileByDN(dn);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetGroupUnixProfiles
        /// </summary>
        public VbsGroupProfiles GetGroupUnixProfiles()
        {
            AssertMachZone();
            IComputerGroupUnixProfiles p = m_mz.GetGroupUnixProfiles();
            return p != null ? new VbsGroupProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetGroupUnixProfile
        /// </summary>
        public VbsGroupProfile GetGroupUnixProfile(Object group)
        {
            AssertMachZone();
            // group must be a VbsGroup; null or any other type throws ArgumentException naming the
            // group parameter, and a VbsGroup is unwrapped to its Group.
            VbsGroup vbsGroup = group as VbsGroup;
            if (vbsGroup == null)
            {
                throw new System.ArgumentException("Group object is expected.", "group");
            }
            IHierarchicalGroup p = m_mz.GetGroupUnixProfile(vbsGroup.Group);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GroupUnixProfileExists
        /// </summary>
        public bool GroupUnixProfileExists(Object group)
        {
            AssertMachZone();
            VbsGroup vbsGroup = group as VbsGroup;
            if (vbsGroup == null)
            {
                throw new System.ArgumentException("Group object is expected.", "group");
            }
            return m_mz.GroupUnixProfileExists(vbsGroup.Group);
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetGroupUnixProfileByGid
        /// </summary>
        public VbsGroupProfile GetGroupUnixProfileByGid(int gid)
        {
            AssertMachZone();
            // gid is forwarded without a range check, as uid is in the user lookup.
            IHierarchicalGroup p = m_mz.GetGroupUnixProfileByGid(gid);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetGroupUnixProfileByName
        /// </summary>
        public VbsGroupProfile GetGroupUnixProfileByName(String name)
        {
            AssertMachZone();
            IHierarchicalGroup p = m_mz.GetGroupUnixProfileByName(name);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetGroupUnixProfileByDN
        /// </summary>
        public VbsGroupProfile GetGroupUnixProfileByDN(String dn)
        {
            AssertMachZone();
            IHierarchicalGroup p = m_mz.GetGroupUnixProfileByDN(dn);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetEffectiveUserUnixProfiles
        /// </summary>
        public VbsUserProfiles GetEffectiveUserUnixProfiles()
        {
            AssertMachZone();
            // Wraps IUserUnixProfiles in the same VbsUserProfiles type as the other user
            // collections.
            IUserUnixProfiles p = m_mz.GetEffectiveUserUnixProfiles();
            return p != null ? new VbsUserProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetLocalUserUnixProfiles
        /// </summary>
        public VbsUserProfiles GetLocalUserUnixProfiles()
        {
            AssertMachZone();
            // The local profile lookups mirror the directory ones, keyed by account name, uid, gid
            // or DN instead of a directory object.
            IComputerUserUnixProfiles p = m_mz.GetLocalUserUnixProfiles();
            return p != null ? new VbsUserProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetLocalUserUnixProfile
        /// </summary>
        public VbsUserProfile GetLocalUserUnixProfile(String userName)
        {
            AssertMachZone();
            IHierarchicalUser p = m_mz.GetLocalUserUnixProfile(userName);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.LocalUserUnixProfileExists
        /// </summary>
        public bool LocalUserUnixProfileExists(String userName)
        {
            AssertMachZone();
            // Returns the boolean from m_mz without wrapping; the guard is the only added step.
            return m_mz.LocalUserUnixProfileExists(userName);
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetLocalUserUnixProfileByUid
        /// </summary>
        public VbsUserProfile GetLocalUserUnixProfileByUid(int uid)
        {
            AssertMachZone();
            IHierarchicalUser p = m_mz.GetLocalUserUnixProfileByUid(uid);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetLocalUserUnixProfileByDN
        /// </summary>
        public VbsUserProfile GetLocalUserUnixProfileByDN(String dn)
        {
            AssertMachZone();
            IHierarchicalUser p = m_mz.GetLocalUserUnixProfileByDN(dn);
            return p != null ? new VbsUserProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetLocalGroupUnixProfiles
        /// </summary>
        public VbsGroupProfiles GetLocalGroupUnixProfiles()
        {
            AssertMachZone();
            IComputerGroupUnixProfiles p = m_mz.GetLocalGroupUnixProfiles();
            return p != null ? new VbsGroupProfiles(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetLocalGroupUnixProfile
        /// </summary>
        public VbsGroupProfile GetLocalGroupUnixProfile(String groupName)
        {
            AssertMachZone();
            IHierarchicalGroup p = m_mz.GetLocalGroupUnixProfile(groupName);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.LocalGroupUnixProfileExists
        /// </summary>
        public bool LocalGroupUnixProfileExists(String groupName)
        {
            AssertMachZone();
            return m_mz.LocalGroupUnixProfileExists(groupName);
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetLocalGroupUnixProfileByGid
        /// </summary>
        public VbsGroupProfile GetLocalGroupUnixProfileByGid(int gid)
        {
            AssertMachZone();
            IHierarchicalGroup p = m_mz.GetLocalGroupUnixProfileByGid(gid);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }

        /// <summary>
        /// IHierarchicalZoneComputer.GetLocalGroupUnixProfileByDN
        /// </summary>
        public VbsGroupProfile GetLocalGroupUnixProfileByDN(String dn)
        {
            AssertMachZone();
            IHierarchicalGroup p = m_mz.GetLocalGroupUnixProfileByDN(dn);
            return p != null ? new VbsGroupProfile(m_cims, p) : null;
        }
    }    
}
