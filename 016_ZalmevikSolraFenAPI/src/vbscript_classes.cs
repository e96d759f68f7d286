/*
 * Exposes user Unix profiles, a single user profile and a Windows application to COM scripting
 * clients through thin wrapper classes. Each wrapper holds the shared VbsCims and one underlying
 * interface object, and it forwards property reads, writes and method calls to that object. Any
 * related object it returns is wrapped fresh with the same VbsCims, and a null underlying result
 * comes back as null. VbsUserProfile checks once, when it is built, whether its profile is
 * hierarchical; if not, the hierarchical members quietly give fixed fallback values or do nothing.
 * Arguments typed as object are checked with an 'as' cast and rejected with ArgumentException when
 * they are not the expected wrapper type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Zalmevik.SolraFen.API.Dz;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;


namespace Zalmevik.SolraFen.API
{
    #region VbsUserProfiles
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated for COM clients, while
    /// ComVisible(true) still exposes the type to COM.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsUserProfiles
    {
        /// <summary>
        /// Passed on to every VbsUserProfile this collection creates, so parent and children share
        /// the same VbsCims.
        /// </summary>
        private readonly VbsCims m_cims;
        /// <summary>
        /// The wrapped collection; Count, IsEmpty, Refresh and enumeration all read from it
        /// directly, so nothing is cached here.
        /// </summary>
        private readonly IUserUnixProfiles m_profiles;

        /// <summary>
        /// Internal, so only code in this assembly can build the wrapper; scripts only receive
        /// instances.
        /// </summary>
        internal VbsUserProfiles(VbsCims cims, IUserUnixProfiles profiles)
        {
            m_cims = cims;
            m_profiles = profiles;
        }

        /// <summary>
        /// Gives assembly code the unwrapped collection for calls that need the underlying
        /// interface rather than the COM wrapper.
        /// </summary>
        internal IUserUnixProfiles Profile
        {
            get { return m_profiles; }
        }

        [Obsolete("Cannot handle multi profiles in one zone - first one will be used.")]
        public VbsUserProfile Find(object zone)
        {
            // The parameter is object so script callers can pass a zone; a null argument or any
            // non-VbsZone value makes the cast yield null and leads to the ArgumentException.
            VbsZone vbsZone = zone as VbsZone;
            if (null == vbsZone)
                throw new ArgumentException("Zone object is expected.", "zone");

            // A null result means no profile was found for the zone, and that is passed back as
            // null rather than as an empty wrapper.
            IUserUnixProfile iprofile = m_profiles.Find(vbsZone.Zone);
            if (null == iprofile)
                return null;

            return new VbsUserProfile(m_cims, iprofile);
        }

        public int Count
        {
            get { return m_profiles.Count; }
        }

        public bool IsEmpty
        {
            get { return m_profiles.IsEmpty; }
        }

        public void Refresh()
        {
            m_profiles.Refresh();
        }

        /// <summary>
        /// Each call starts a new adapter over a new inner enumerator, so separate loops do not
        /// share position.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return new Enumerator(m_cims, m_profiles.GetEnumerator());
        }

        /// <summary>
        /// Adapter that turns each raw profile from the inner enumerator into a VbsUserProfile only
        /// when Current is read.
        /// </summary>
        private class Enumerator : IEnumerator
        {
            private readonly VbsCims m_cims;
            private readonly IEnumerator m_itr;

            public Enumerator(VbsCims cims, IEnumerator itr)
            {
                m_cims = cims;
                m_itr = itr;
            }

            public object Current
            {
                // Builds a new wrapper on every read, so two reads at the same position give
                // distinct objects over one profile; an item that is not an IUserUnixProfile
                // throws InvalidCastException here.
                get { return new VbsUserProfile(m_cims, (IUserUnixProfile) m_itr.Current); }
            }

            public bool MoveNext()
            {
                // Position and end-of-sequence are tracked entirely by the inner enumerator.
                return m_itr.MoveNext();
            }

            public void Reset()
            {
                m_itr.Reset();
            }
        }
    }
    #endregion

    #region VbsUserProfile
    /// <summary>
    /// COM wrapper for one user profile; the plain properties write straight through to the
    /// underlying profile, and the hierarchical ones depend on m_ishierarchical.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsUserProfile
    {
        private readonly VbsCims m_cims;
        private readonly IUserUnixProfile m_profile;
        /// <summary>
        /// Computed once in the constructor and tested by every hierarchical member, so the
        /// profile's type is never re-checked later.
        /// </summary>
        private readonly bool m_ishierarchical;

        internal VbsUserProfile(VbsCims cims, IUserUnixProfile profile)
        {
            m_cims = cims;
            m_profile = profile;
            // A profile that does not implement IHierarchicalUser makes the hierarchical members
            // return fallbacks, for example IsSecondary false and Gecos empty.
            m_ishierarchical = profile is IHierarchicalUser;
        }

        internal IUserUnixProfile Profile
        {
            get { return m_profile; }
        }

        /// <summary>
        /// Setters change the wrapped profile object only; Commit is the separate call that passes
        /// those changes on.
        /// </summary>
        public string Name
        {
            get { return m_profile.Name; }
            set { m_profile.Name = value; }
        }

        public int UID
        {
            get { return m_profile.UID; }
            set { m_profile.UID = value; }
        }

        public VbsCims Cims
        {
            get { return m_cims; }
        }

        public string Shell
        {
            get { return m_profile.Shell; }
            set { m_profile.Shell = value; }
        }

        public string HomeDirectory
        {
            get { return m_profile.HomeDirectory; }
            set { m_profile.HomeDirectory = value; }
        }

        public int GID
        {
            get { return m_profile.GID; }
            set { m_profile.GID = value; }
        }

        /// <summary>
        /// A null primary group from the profile is returned as null rather than wrapped.
        /// </summary>
        public VbsGroupProfile GetPrimaryGroup()
        {
            IGroupUnixProfile ipgroup = m_profile.GetPrimaryGroup();
            if (null == ipgroup)
                return null;

            return new VbsGroupProfile(m_cims, ipgroup);
        }

        public UserProfileState ProfileState
        {
            get { return m_profile.ProfileState; }
            set { m_profile.ProfileState = value; }
        }

        public UserUnixProfileType Type
        {
            get { return m_profile.Type; }
        }

        public bool IsReadable
        {
            get { return m_profile.IsReadable; }
        }

        public bool IsWritable
        {
            get { return m_profile.IsWritable; }
        }

        public string ID
        {
            get { return m_profile.ID; }
        }

        public string ADsPath
        {
            get { return m_profile.ADsPath; }
        }

        public bool UnixEnabled
        {
            get { return m_profile.UnixEnabled; }
            set { m_profile.UnixEnabled = value; }
        }
      
        /// <summary>
        /// A new VbsZone is created on every read, sharing this profile's VbsCims.
        /// </summary>
        public VbsZone Zone
        {
            get
            {
                IZone izone = m_profile.Zone;
                if (null == izone)
                    return null;

                return new VbsZone(m_cims, izone);
            }
        }

        /// <summary>
        /// Like Zone, a null underlying user gives null and any other result is wrapped fresh on
        /// each read.
        /// </summary>
        public VbsUser User
        {
            get
            {
                IUser iuser = m_profile.User;
                if (iuser == null)
                    return null;

                return new VbsUser(m_cims, iuser);
            }
        }

        public bool IsOrphan
        {
            get { return m_profile.IsOrphan; }
        }

        public bool IsForeign
        {
            get { return m_profile.IsForeign; }
        }

        public bool IsSFU
        {
            get { return m_profile.IsSFU; }
        }
       
        /// <summary>
        /// Delete, Refresh, Validate and Commit forward unchanged to the profile, so their effects
        /// and failures come from it.
        /// </summary>
        public void Delete()
        {
            m_profile.Delete();
        }

        public void Refresh()
        {
            m_profile.Refresh();
        }

        public void Validate()
        {
            m_profile.Validate();
        }

        public void Commit()
        {
            m_profile.Commit();
        }

        // hierarchical
        public VbsComputer GetComputer()
        {
            // Non-hierarchical profiles give null without calling anything; the returned computer
            // is then cast to IComputer, which throws InvalidCastException if it does not also
            // implement that interface.
            IHierarchicalZoneComputer icomputer =
                m_ishierarchical ? ((IHierarchicalUser)Profile).GetComputer() : null;

            if (null == icomputer)
                return null;

            return new VbsComputer(m_cims, (IComputer)icomputer);
        }

        public bool IsSecondary
        {
            // The hierarchical getters fall back to fixed values: false here and for the
            // auto-private-group flags, true for most Defined flags.
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsSecondary : false; }
        }

        public bool IsUseAutoPrivateGroup
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsUseAutoPrivateGroup : false; }
            // When the profile is not hierarchical the assigned value is silently dropped, so a
            // later read still gives the fallback false.
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsUseAutoPrivateGroup = value; }
        }

        public bool IsUseAutoPrivateGroupDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsUseAutoPrivateGroupDefined : false; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsUseAutoPrivateGroupDefined = value; }
        }

        public bool EffectiveIsUseAutoPrivateGroup
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveIsUseAutoPrivateGroup : false; }
        }

        public bool IsEffectiveUseAutoPrivateGroupDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsEffectiveUseAutoPrivateGroupDefined : false; }
        }

        public string Gecos
        {
            // The fallback is an empty string, so a non-hierarchical profile reads as having no
            // Gecos.
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).Gecos : string.Empty; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).Gecos = value; }
        }

        public bool IsNameDefined
        {
            // Falls back to true, matching a non-hierarchical profile where Name is always stored
            // on the profile itself.
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsNameDefined : true; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsNameDefined = value; }
        }

        public bool IsUidDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsUidDefined : true; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsUidDefined = value; }
        }

        public bool IsPrimaryGroupDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsPrimaryGroupDefined : true; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsPrimaryGroupDefined = value; }
        }

        public bool IsGecosDefined
        {
            // Unlike the other Defined flags this falls back to false, matching the empty Gecos
            // fallback.
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsGecosDefined : false; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsGecosDefined = value; }
        }

        public bool IsHomeDirectoryDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsHomeDirectoryDefined : true; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsHomeDirectoryDefined = value; }
        }

        /// <summary>
        /// Private, so scripts can neither read nor set it; it uses the same true fallback and
        /// ignored setter as the public Defined flags.
        /// </summary>
        private bool IsShellDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsShellDefined : true; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsShellDefined = value; }
        }

        private bool IsProfileStateDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsProfileStateDefined : true; }
            set { if (m_ishierarchical) ((IHierarchicalUser)Profile).IsProfileStateDefined = value; }
        }

        public void InheritFromParent()
        {
            // A no-op for non-hierarchical profiles; no error tells the caller nothing happened.
            if (m_ishierarchical)
                ((IHierarchicalUser)Profile).InheritFromParent();
        }

        public void ResolveEffectiveProfile()
        {
            // Also a no-op unless hierarchical, so the Effective properties then use their plain
            // fallbacks instead.
            if (m_ishierarchical)
                ((IHierarchicalUser)Profile).ResolveEffectiveProfile();
        }

        public void ResolveEffectiveRolesForZone(object zone)
        {
            // The argument is checked before m_ishierarchical, so a bad zone throws even for a
            // non-hierarchical profile.
            VbsZone vbsZone = zone as VbsZone;
            if (null == vbsZone)
                throw new ArgumentException("Zone object is expected.", "zone");

            if (m_ishierarchical)
                ((IHierarchicalUser)Profile).ResolveEffectiveRoles((IHierarchicalZone)vbsZone.Zone);
        }

        public void ResolveEffectiveRolesForComputer(object computer)
        {
            VbsComputer vbsComputer = computer as VbsComputer;
            if (null == vbsComputer)
                throw new ArgumentException("Computer object is expected.", "computer");

            // A computer wrapper without Mz is rejected with the same message as a wrong type, so
            // the message alone does not tell the two cases apart.
            if (null == vbsComputer.Mz)
                throw new ArgumentException("Computer object is expected.", "computer");

            if (m_ishierarchical)
                ((IHierarchicalUser)Profile).ResolveEffectiveRoles(vbsComputer.Mz);
        }

        public string EffectiveName
        {
            // Effective values fall back to the plain ones, so a non-hierarchical profile with UID
            // 1000 reports EffectiveUid 1000 as well.
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveName : Name; }
        }

        public int EffectiveUid
        {
            get { return m_ishierarchical ? (int)((IHierarchicalUser)Profile).EffectiveUid : UID; }
        }

        public int EffectivePrimaryGroup
        {
            get { return m_ishierarchical ? (int)((IHierarchicalUser)Profile).EffectivePrimaryGroup : GID; }
        }

        public string EffectiveGecos
        {
            // Unlike the other Effective values this does not fall back to Gecos; it gives an
            // empty string.
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveGecos : string.Empty; }
        }

        public string EffectiveHomeDirectory
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveHomeDirectory : HomeDirectory; }
        }

        public string EffectiveShell
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveShell : Shell; }
        }

        public UserProfileState EffectiveProfileState
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveProfileState : ProfileState; }
        }

        public bool IsEffectiveNameDefined
        {
            // The Effective Defined flags mirror the plain fallbacks: true except for Gecos, which
            // is false.
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsEffectiveNameDefined : true; }
        }

        public bool IsEffectiveUidDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsEffectiveUidDefined : true; }
        }

        public bool IsEffectivePrimaryGroupDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsEffectivePrimaryGroupDefined : true; }
        }

        public bool IsEffectiveGecosDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsEffectiveGecosDefined : false; }
        }

        public bool IsEffectiveHomeDirectoryDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsEffectiveHomeDirectoryDefined : true; }
        }

        public bool IsEffectiveShellDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsEffectiveShellDefined : true; }
        }

        public bool IsEffectiveProfileStateDefined
        {
            get { return m_ishierarchical ? ((IHierarchicalUser)Profile).IsEffectiveProfileStateDefined : true; }
        }

        public VbsZone EffectiveNameZone
        {
            get
            {
                // Null either when the profile is not hierarchical or when the profile returns no
                // zone for the name; both reach the caller as null.
                IHierarchicalZone izone = m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveNameZone : null;
                // Each non-null zone gets a new wrapper; the six properties below follow the same
                // pattern for their own fields.
                return izone == null ? null : new VbsZone(m_cims, izone);
            }
        }

        public VbsZone EffectiveUidZone
        {
            get
            {
                IHierarchicalZone izone = m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveUidZone : null;
                return izone == null ? null : new VbsZone(m_cims, izone);
            }
        }

        public VbsZone EffectivePrimaryGroupZone
        {
            get
            {
                IHierarchicalZone izone = m_ishierarchical ? ((IHierarchicalUser)Profile).EffectivePrimaryGroupZone : null;
                return izone == null ? null : new VbsZone(m_cims, izone);
            }
        }

        public VbsZone EffectiveGecosZone
        {
            get
            {
                IHierarchicalZone izone = m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveGecosZone : null;
                return izone == null ? null : new VbsZone(m_cims, izone);
            }
        }

        public VbsZone EffectiveHomeDirectoryZone
        {
            get
            {
                IHierarchicalZone izone = m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveHomeDirectoryZone : null;
                return izone == null ? null : new VbsZone(m_cims, izone);
            }
        }

        public VbsZone EffectiveShellZone
        {
            get
            {
                IHierarchicalZone izone = m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveShellZone : null;
                return izone == null ? null : new VbsZone(m_cims, izone);
            }
        }

        public VbsZone EffectiveProfileStateZone
        {
            get
            {
                IHierarchicalZone izone = m_ishierarchical ? ((IHierarchicalUser)Profile).EffectiveProfileStateZone : null;
                return izone == null ? null : new VbsZone(m_cims, izone);
            }
        }

        public VbsRoleAssignment AddUserRoleAssignment()
        {
            // Null from a non-hierarchical profile or from the underlying call both reach the
            // script as null, so callers must test for it.
            IRoleAssignment irole = m_ishierarchical ? ((IHierarchicalUser)Profile).AddUserRoleAssignment() : null;
            if (null == irole)
                return null;

            return new VbsRoleAssignment(m_cims, irole);
        }

        public VbsRoleAssignments GetUserRoleAssignments()
        {
            // Returns a new collection wrapper over the profile's role assignments, or null in the
            // same two cases.
            IRoleAssignments iroles = m_ishierarchical ? ((IHierarchicalUser)Profile).GetUserRoleAssignments() : null;
            if (null == iroles)
                return null;

            return new VbsRoleAssignments(m_cims, iroles);
        }

        public VbsRoleAssignment GetUserRoleAssignment(object role)
        {
            // The role type is checked before m_ishierarchical, so a wrong argument throws even
            // when the lookup would be skipped.
            VbsRole vbsRole = role as VbsRole;
            if (null == vbsRole)
                throw new ArgumentException("Role object is expected.", "role");

            // A null result means the profile is not hierarchical or has no assignment for that
            // role.
            IRoleAssignment irole = m_ishierarchical ? ((IHierarchicalUser)Profile).GetUserRoleAssignment(vbsRole.Role) : null;
            if (null == irole)
                return null;

            return new VbsRoleAssignment(m_cims, irole);
        }

        public VbsRoleAssignments GetEffectiveUserRoleAssignments()
        {
            // Same null rules as GetUserRoleAssignments, but over the effective assignments.
            IRoleAssignments iroles = m_ishierarchical ? ((IHierarchicalUser)Profile).GetEffectiveUserRoleAssignments() : null;
            if (null == iroles)
                return null;

            return new VbsRoleAssignments(m_cims, iroles);
        }
    }
    #endregion

    #region VbsWindowsApplication
    /// <summary>
    /// COM wrapper for one Windows application entry; it forwards its members and converts criteria
    /// between wrapper and raw forms.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsWindowsApplication
    {
        private readonly VbsCims m_cims;
        /// <summary>
        /// The wrapped application; setters change it, and Commit is the separate call forwarded
        /// for saving.
        /// </summary>
        private readonly IWindowsApplication m_windowsApplication;

        internal VbsWindowsApplication(VbsCims cims, IWindowsApplication windowsApplication)
        {
            m_cims = cims;
            m_windowsApplication = windowsApplication;
        }

        internal IWindowsApplication WindowsApplication
        {
            get { return m_windowsApplication; }
        }

        public string Name
        {
            get { return m_windowsApplication.Name; }
            set { m_windowsApplication.Name = value; }
        }

        public string Description
        {
            get { return m_windowsApplication.Description; }
            set { m_windowsApplication.Description = value; }
        }

        /// <summary>
        /// A null zone gives null; otherwise a new wrapper is created on each read.
        /// </summary>
        public VbsZone Zone
        {
            get
            {
                IZone izone = m_windowsApplication.Zone;
                if (null == izone)
                    return null;

                return new VbsZone(m_cims, izone);
            }
        }

        public bool IsReadable
        {
            get { return m_windowsApplication.IsReadable; }
        }

        public bool IsWritable
        {
            get { return m_windowsApplication.IsWritable; }
        }

        public void Delete()
        {
            m_windowsApplication.Delete();
        }

        public void Commit()
        {
            m_windowsApplication.Commit();
        }

        public string Command
        {
            get { return m_windowsApplication.Command; }
            set { m_windowsApplication.Command = value; }
        }

        public string CommandArguments
        {
            get { return m_windowsApplication.CommandArguments; }
            set { m_windowsApplication.CommandArguments = value; }
        }

        public bool MatchCase
        {
            get { return m_windowsApplication.MatchCase; }
            set { m_windowsApplication.MatchCase = value; }
        }

        public string Path
        {
            get { return m_windowsApplication.Path; }
            set { m_windowsApplication.Path = value; }
        }

        public object[] ApplicationCriteriaList
        {
            get
            {
                // Each read builds a new array of new wrappers, so editing the returned array
                // changes nothing until it is assigned back.
                List<object> applicationCriteriaList = new List<object>();
                foreach (IWindowsApplicationCriteria applicationCriteria in m_windowsApplication.ApplicationCriteriaList)
                {
                    applicationCriteriaList.Add(new VbsWindowsApplicationCriteria(m_cims, applicationCriteria));
                }
                return applicationCriteriaList.ToArray();
            }
            set
            {
                // Every item is converted before the application is touched, so one bad item
                // throws and leaves the existing list as it was.
                List<IWindowsApplicationCriteria> applicationCriteriaList = new List<IWindowsApplicationCriteria>();
                foreach (object applicationCriteria in value)
                {
                    VbsWindowsApplicationCriteria vbsApplicationCriteria = applicationCriteria as VbsWindowsApplicationCriteria;
                    // Any element that is not a VbsWindowsApplicationCriteria, including null,
                    // rejects the whole assignment.
                    if (vbsApplicationCriteria == null)
                    {
                        throw new ArgumentException(
                            "The application criteria list contains an invalid application criteria.");
                    }
                    applicationCriteriaList.Add(vbsApplicationCriteria.WindowsApplicationCriteria);
                }
                // The list that is built replaces the application's criteria in one assignment
                // rather than being merged.
                m_windowsApplication.ApplicationCriteriaList = applicationCriteriaList;
            }
        }

        public int Priority
        {
            get { return m_windowsApplication.Priority; }
            set { m_windowsApplication.Priority = value; }
        }

        public WindowsRunAsType RunAsType
        {
            get { return m_windowsApplication.RunAsType; }
            set { m_windowsApplication.RunAsType = value; }
        }

        public string RunAs
        {
            // Run-as text comes through WindowsRightBase, so an application object not derived
            // from it throws InvalidCastException on read or write.
            get { return ((WindowsRightBase)m_windowsApplication).GetRunAsString(); }
            set { ((WindowsRightBase)m_windowsApplication).SetRunAsString(value); }
        }

        public bool RequirePassword
        {
            get { return m_windowsApplication.RequirePassword; }
            set { m_windowsApplication.RequirePassword = value; }
        }

        public VbsWindowsApplicationCriteria CreateApplicationCriteria()
        {
            // Wraps the criteria object made by the application; the caller gets a wrapper that
            // can be placed in ApplicationCriteriaList.
            return new VbsWindowsApplicationCriteria(m_cims, m_windowsApplication.CreateApplicationCriteria());
        }
    }
    #endregion
}
