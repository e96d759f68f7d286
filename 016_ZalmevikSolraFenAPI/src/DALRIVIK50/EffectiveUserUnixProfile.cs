/*
 * Holds a read-only snapshot of one user's effective Unix profile, built from an
 * EffectiveUserProfile that an EffectiveUserSearcher has already resolved. The constructor copies
 * each value and turns each value's source zone into an API Zone through the searcher. It also
 * looks up the AD user in the searcher's cache. Defined checks test the copied values for null or
 * empty, while UserId, PrimaryGroup and ProfileState throw InvalidOperationException when their
 * value is missing. Each Effective member forwards to its plain counterpart, so effective and
 * plain values are identical, and members that change, persist or navigate the profile throw
 * NotImplementedException.
 */
using Zalmevik.SolraFen.API.EffectiveUsers;
using System;
using System.DirectoryServices;
using System.Management.Instrumentation;
using System.Security.Principal;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.DALRIVIK50
{
    public class EffectiveUserUnixProfile : IHierarchicalUser, IUserUnixProfile
    {
        private readonly Cims m_cims;
        private readonly string m_name;
        private readonly long? m_uid;
        private readonly long? m_gid;
        private readonly string m_shell;
        private readonly string m_homeDirectory;
        private readonly string m_gecos;
        private readonly UserProfileState? m_profileState;
        private readonly bool m_isPrimary;
        private readonly User m_user;
        private UserUnixProfileType m_type;
        /// <summary>
        /// Zones each value was taken from; a zone stays null when the profile gives no source or
        /// the source has no zone, and the matching Effective zone property then returns null.
        /// </summary>
        private readonly Zone m_effNameZone;
        private readonly Zone m_effUidZone;
        private readonly Zone m_effGidZone;
        private readonly Zone m_effShellZone;
        private readonly Zone m_effHomeZone;
        private readonly Zone m_effGecosZone;
        private readonly Zone m_effProfileStateZone;
        
        /// <summary>
        /// Every field is fixed here from the resolved profile and nothing reloads it, so the
        /// object reflects the searcher's data as it was at construction.
        /// </summary>
        internal EffectiveUserUnixProfile(EffectiveUserSearcher searcher, EffectiveUserProfile effProfileInfo)
        {
            m_cims = searcher.Cims;
            m_name = effProfileInfo.Name;
            m_uid = effProfileInfo.Uid;
            m_gid = effProfileInfo.Gid;
            m_shell = effProfileInfo.Shell;
            m_homeDirectory = effProfileInfo.HomeDirectory;
            m_gecos = effProfileInfo.Gecos;
            m_profileState = effProfileInfo.ProfileState;
            m_isPrimary = effProfileInfo.IsPrimary;
            m_type = effProfileInfo.Type;
            // Each source is converted only when both the source and its zone are present; the
            // seven checks are independent, so some zones may be set while others stay null.
            if (effProfileInfo.NameSource != null && effProfileInfo.NameSource.Zone != null)
            {
                m_effNameZone = effProfileInfo.NameSource.Zone.GetApiZone(searcher);
            }
            if (effProfileInfo.UidSource != null && effProfileInfo.UidSource.Zone != null)
            {
                m_effUidZone = effProfileInfo.UidSource.Zone.GetApiZone(searcher);
            }
            if (effProfileInfo.GidSource != null && effProfileInfo.GidSource.Zone != null)
            {
                m_effGidZone = effProfileInfo.GidSource.Zone.GetApiZone(searcher);
            }
            if (effProfileInfo.ShellSource != null && effProfileInfo.ShellSource.Zone != null)
            {
                m_effShellZone = effProfileInfo.ShellSource.Zone.GetApiZone(searcher);
            }
            if (effProfileInfo.HomeDirectorySource != null && effProfileInfo.HomeDirectorySource.Zone != null)
            {
                m_effHomeZone = effProfileInfo.HomeDirectorySource.Zone.GetApiZone(searcher);
            }
            if (effProfileInfo.GecosSource != null && effProfileInfo.GecosSource.Zone != null)
            {
                m_effGecosZone = effProfileInfo.GecosSource.Zone.GetApiZone(searcher);
            }
            if (effProfileInfo.ProfileStateSource != null && effProfileInfo.ProfileStateSource.Zone != null)
            {
                m_effProfileStateZone = effProfileInfo.ProfileStateSource.Zone.GetApiZone(searcher);
            }
            // The AD user is looked up by SID in the searcher's internal cache; a SID absent from
            // the cache leaves m_user null without raising an error.
            if (effProfileInfo.UserSid != null)
            {
                UserInfo userInfo;
                searcher.InternalCache.AdUsers.TryGetValue(effProfileInfo.UserSid, out userInfo);
                if (userInfo != null)
                {
                    m_user = userInfo.GetApiUser(searcher);
                }
            }
        }
        public Cims Cims { get { return m_cims; } }

        /// <summary>
        /// Always false for this type, whatever data was copied.
        /// </summary>
        public bool IsOrphan { get { return false; } }

        /// <summary>
        /// Derived from the copied primary flag, so a primary profile reports false here.
        /// </summary>
        public bool IsSecondary { get { return !m_isPrimary; } }

        /// <summary>
        /// Reads as true for every instance; assigning throws NotImplementedException, as every
        /// setter in this type does.
        /// </summary>
        public bool UnixEnabled
        {
            get
            {
                return true;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A null or empty name counts as undefined; the same rule holds for shell, home directory
        /// and gecos.
        /// </summary>
        public bool IsNameDefined 
        {
            get
            {
                return !string.IsNullOrEmpty(m_name);
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsUidDefined 
        {
            get
            {
                return m_uid != null;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Has no value of its own: it reports whether a GID was copied, because
        /// IsUseAutoPrivateGroup is read from the GID value.
        /// </summary>
        public bool IsUseAutoPrivateGroupDefined 
        {
            get
            {
                return IsPrimaryGroupDefined;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsPrimaryGroupDefined
        {
            get
            {
                return m_gid != null;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsShellDefined 
        {
            get
            {
                return !string.IsNullOrEmpty(m_shell);
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsHomeDirectoryDefined 
        {
            get
            {
                return !string.IsNullOrEmpty(m_homeDirectory);
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsGecosDefined 
        {
            get
            {
                return !string.IsNullOrEmpty(m_gecos);
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsProfileStateDefined 
        {
            get
            {
                return m_profileState != null;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Name 
        {
            get
            {
                return m_name;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Narrows UserId to int with an explicit cast, so it throws in exactly the case UserId
        /// does.
        /// </summary>
        public int UID 
        {
            get
            {
                return (int)UserId;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no UID was copied; callers should check
        /// IsUidDefined first.
        /// </summary>
        public long UserId
        {
            get
            {
                if (m_uid == null)
                {
                    throw new InvalidOperationException();
                }
                return m_uid.Value;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// True only when the copied GID equals the value compared against here; an undefined GID
        /// gives false instead of throwing, unlike PrimaryGroup.
        /// </summary>
        public bool IsUseAutoPrivateGroup 
        {
            get
            {
                if (m_gid != null)
                {
                    return m_gid.Value == 2147483648L;
                }
                return false;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public int GID 
        {
            get
            {
                return (int)PrimaryGroup;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Example: UID 5000 with GID 2147483648 returns 5000, an undefined UID with that GID
        /// returns 2147483648 itself, UID 5000 with GID 100 returns 100, and an undefined GID
        /// throws.
        /// </summary>
        public long PrimaryGroup
        {
            get
            {
                if (m_gid == null)
                {
                    throw new InvalidOperationException();
                }
                // The UID stands in for the GID only when the UID is defined, because UserId would
                // otherwise throw.
                if (m_uid != null && m_gid == 2147483648L)
                {
                    return UserId;
                }
                return m_gid.Value;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Shell 
        {
            get
            {
                return m_shell;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string HomeDirectory 
        {
            get
            {
                return m_homeDirectory;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Gecos 
        {
            get
            {
                return m_gecos;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no state was copied; callers should check
        /// IsProfileStateDefined first.
        /// </summary>
        public UserProfileState ProfileState 
        {
            get
            {
                if (m_profileState != null)
                {
                    return m_profileState.Value;
                }
                throw new InvalidOperationException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public IUser User 
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The copied values are already the resolved ones, so each Effective member forwards to
        /// its plain counterpart and shares its null checks and exceptions.
        /// </summary>
        public bool IsEffectiveNameDefined 
        {
            get
            {
                return IsNameDefined;
            }
        }

        public bool IsEffectiveUidDefined 
        {
            get
            {
                return IsUidDefined;
            }
        }

        public bool IsEffectiveUseAutoPrivateGroupDefined
        {
            get
            {
                return IsUseAutoPrivateGroupDefined;
            }
        }

        public bool IsEffectivePrimaryGroupDefined
        {
            get
            {
                return IsPrimaryGroupDefined;
            }
        }

        public bool IsEffectiveShellDefined 
        {
            get
            {
                return IsShellDefined;
            }
        }

        public bool IsEffectiveHomeDirectoryDefined 
        {
            get
            {
                return IsHomeDirectoryDefined;
            }
        }

        public bool IsEffectiveGecosDefined 
        {
            get
            {
                return IsGecosDefined;
            }
        }

        public bool IsEffectiveProfileStateDefined 
        {
            get
            {
                return IsProfileStateDefined;
            }
        }

        public string EffectiveName 
        {
            get
            {
                return Name;
            }
        }

        /// <summary>
        /// Throws in the same case as UserId.
        /// </summary>
        public long EffectiveUid
        {
            get
            {
                return UserId;
            }
        }

        public bool EffectiveIsUseAutoPrivateGroup 
        {
            get
            {
                return IsUseAutoPrivateGroup;
            }
        }

        /// <summary>
        /// Applies the same UID substitution for the compared GID value as PrimaryGroup.
        /// </summary>
        public long EffectivePrimaryGroup
        {
            get
            {
                return PrimaryGroup;
            }
        }

        public string EffectiveShell 
        {
            get
            {
                return Shell;
            }
        }

        public string EffectiveHomeDirectory 
        {
            get
            {
                return HomeDirectory;
            }
        }

        public string EffectiveGecos 
        {
            get
            {
                return Gecos;
            }
        }

        public UserProfileState EffectiveProfileState 
        {
            get
            {
                return ProfileState;
            }
        }

        /// <summary>
        /// Null when the resolved profile gave no source zone for the name.
        /// </summary>
        public IHierarchicalZone EffectiveNameZone
        {
            get { return m_effNameZone; }
        }

        public IHierarchicalZone EffectiveUidZone
        {
            get { return m_effUidZone; }
        }

        /// <summary>
        /// Backed by the GID source zone; there is no separate zone for the auto private group
        /// setting.
        /// </summary>
        public IHierarchicalZone EffectivePrimaryGroupZone
        {
            get { return m_effGidZone; }
        }

        public IHierarchicalZone EffectiveGecosZone
        {
            get { return m_effGecosZone; }
        }

        public IHierarchicalZone EffectiveHomeDirectoryZone
        {
            get { return m_effHomeZone; }
        }

        public IHierarchicalZone EffectiveShellZone
        {
            get { return m_effShellZone; }
        }

        public IHierarchicalZone EffectiveProfileStateZone
        {
            get { return m_effProfileStateZone; }
        }

        /// <summary>
        /// Copied once from the resolved profile, with no setter.
        /// </summary>
        public UserUnixProfileType Type
        {
            get { return m_type; }
        }

        /// <summary>
        /// Throws NotImplementedException; IUserUnixProfile.Zone forwards here, so reading it
        /// through that interface throws as well.
        /// </summary>
        public IHierarchicalZone Zone
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        IZone IUserUnixProfile.Zone
        {
            get
            {
                return this.Zone;
            }
        }

        public string ID
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string ADsPath
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsReadable
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsWritable
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsSFU
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsForeign
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string PreferredServer
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// From here on, every navigation, persistence and role method throws
        /// NotImplementedException; the object only serves reads of the copied values.
        /// </summary>
        public IGroupUnixProfile GetPrimaryGroup()
        {
            throw new NotImplementedException();
        }

        public IHierarchicalZoneComputer GetComputer()
        {
            throw new NotImplementedException();
        }

        public void Delete()
        {
            throw new NotImplementedException();
        }

        public void Refresh()
        {
            throw new NotImplementedException();
        }

        public void Validate()
        {
            throw new NotImplementedException();
        }

        public void Commit()
        {
            throw new NotImplementedException();
        }

        public System.DirectoryServices.DirectoryEntry GetDirectoryEntry()
        {
            throw new NotImplementedException();
        }

        public IRoleAssignment AddUserRoleAssignment()
        {
            throw new NotImplementedException();
        }

        public IRoleAssignments GetUserRoleAssignments()
        {
            throw new NotImplementedException();
        }

        public IRoleAssignment GetUserRoleAssignment(IRole role)
        {
            throw new NotImplementedException();
        }

        public IRoleAssignments GetEffectiveUserRoleAssignments()
        {
            throw new NotImplementedException();
        }

        public void InheritFromParent()
        {
            throw new NotImplementedException();
        }

        public void ResolveEffectiveProfile()
        {
            throw new NotImplementedException();
        }

        public void ResolveEffectiveRoles(IHierarchicalZone zone)
        {
            throw new NotImplementedException();
        }

        public void ResolveEffectiveRoles(IHierarchicalZoneComputer computer)
        {
            throw new NotImplementedException();
        }
    }
}
